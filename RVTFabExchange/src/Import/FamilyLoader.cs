/*
 * CheckFamilies empties the message list, collects every Family in the document once and, for each
 * item, looks up its family by name and then a type named like the item's FamilySymbolName. A
 * missing family or type adds a message; a missing family also skips the type check for that item.
 * ShowMessages shows all messages gathered by the last CheckFamilies in one dialog, and shows
 * nothing when there are none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// Checks that the family and type each item is mapped to are loaded in the document, and
    /// keeps a message for each that is not until ShowMessages. Items mapped to a curve type
    /// ("MEPCurveType") are not families and are skipped.
    /// </summary>
    internal class FamilyLoader
    {
        /// <summary>
        /// The folder searched for a family's .rfa file; it only adds a hint to the message, and
        /// nothing is loaded from it.
        /// </summary>
        private string directory;
        private List<string> messages = new List<string>();

        public FamilyLoader(string directory)
        {
            this.directory = directory;
        }

        public void CheckFamilies(List<ImpItem> impItems, Document document)
        {
            // Messages from an earlier call are dropped, so ShowMessages reports only this check.
            messages.Clear();
            FilteredElementCollector collector = new FilteredElementCollector(document);
            IList<Element> families = collector.WherePasses(new ElementClassFilter(typeof(Family))).ToElements();

            foreach (ImpItem impItem in impItems)
            {
                // Items without a family are skipped, and so are items whose type name is the
                // curve type, matched ignoring case.
                if (impItem.Family == null || (impItem.FamilySymbolName != null && impItem.FamilySymbolName.Equals(Constants.MEPCurveType, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                Family family = null;
                // The loop does not stop at a match, so if several families share the name, the
                // last one found is used.
                foreach (Element element in families)
                {
                    // Family names are compared case-sensitively.
                    if (element.Name.Equals(impItem.Family))
                    {
                        family = element as Family;
                    }
                }
                if (family == null)
                {
                    // For example, folder D and family "Elbow" give D\Elbow.rfa; the hint is added
                    // only when that file exists.
                    string familyFile = Path.Combine(directory, impItem.Family + ".rfa");
                    messages.Add(string.Format("Item '{0}': family '{1}' is not loaded in the document{2}.",
                        impItem.Name, impItem.Family, File.Exists(familyFile) ? "; load it from " + familyFile : string.Empty));
                    continue;
                }

                bool symbolFound = false;
                foreach (FamilySymbol symbol in family.Symbols)
                {
                    // A null type name matches no type, so such an item always gets the message
                    // below.
                    symbolFound |= symbol.Name.Equals(impItem.FamilySymbolName);
                }
                if (!symbolFound)
                {
                    messages.Add(string.Format("Item '{0}': family '{1}' has no type '{2}'.", impItem.Name, impItem.Family, impItem.FamilySymbolName));
                }
            }
        }

        public void ShowMessages()
        {
            if (messages.Count > 0)
            {
                // All messages appear in one dialog, one per line.
                TaskDialog.Show("Missing Families", string.Join("\n", messages.ToArray()));
            }
        }
    }
}
