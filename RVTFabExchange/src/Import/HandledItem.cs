using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// The element created for one part of the file, and the part's connectors.
    /// </summary>
    internal class HandledItem
    {
        public ElementId Id { get; set; }

        public List<ImpConnector> Connectors { get; set; }
    }
}
