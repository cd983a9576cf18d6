using Autodesk.Revit.DB;
using RVTFabExchange;

namespace AdnIssuesTest
{
    class AdnIssueTests
    {
        /// <summary>
        /// The only one epsilon (1e-9) which is used to compare by 
        /// </summary>
        public const double Eps = 1e-9;

        /// <summary>
        /// The current active document
        /// </summary>
        public Document ActiveDocument { get; set; }

        /// <summary>
        /// Stores the document as given; nothing here checks it for null.
        /// </summary>
        public AdnIssueTests(Document activeDocument)
        {
            ActiveDocument = activeDocument;
        }
    }
}
