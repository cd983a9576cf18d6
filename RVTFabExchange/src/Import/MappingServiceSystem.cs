/*
 * Collects fabrication service names and Revit MEP system types, holds the user's pairings of
 * system type id to service name, and records which imported elements should get which system
 * type. applySystemToElements then sets the matching system-type parameter on each recorded
 * element. The expected order is: addFABentry and setRevitSystemTypes fill the choices shown by
 * frmSystemMapping, the form stores pairings through applyMappingToList, addElementToFinalMapping
 * records elements, and finally applySystemToElements runs. Each add method skips entries already
 * present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using System.Windows.Forms;

namespace RVTFabExchange.Import
{
    public class MappingServiceSystem
    {
        public List<String> lstFabServiceNames { get; set; }
        /// <summary>
        /// Pairs each system type's integer element id with its name. frmSystemMapping binds these
        /// as combo box items.
        /// </summary>
        public List<KeyValuePair<int, String>> lstRevitSystemTypes { get; set; }
        /// <summary>
        /// Key is a Revit system type id and Value a service name, as the mapping form writes them.
        /// </summary>
        public List<KeyValuePair<int, String>> lstSystemMappings { get; set; }
        /// <summary>
        /// Key is the imported element, Value the system type it should receive.
        /// </summary>
        public List<KeyValuePair<ElementId, ElementId>> lstElementToSystem { get; set; }

        public MappingServiceSystem()
        {
            lstFabServiceNames = new List<String>();
            lstRevitSystemTypes = new List<KeyValuePair<int, String>>();
            lstSystemMappings = new List<KeyValuePair<int, String>>();
            lstElementToSystem = new List<KeyValuePair<ElementId, ElementId>>();
        }

        public void addFABentry(String fabServiceName)
        {
            if (!lstFabServiceNames.Contains(fabServiceName))
            {
                lstFabServiceNames.Add(fabServiceName);
            }
        }

        public void setRevitSystemTypes()
        {
            // Collects every MEPSystemType element in the active document.
            List<Element> resultLookup = RevitUtils.genericElementLookup(new ElementClassFilter(typeof(MEPSystemType)), ImportCmd.ActiveDocument);
            foreach (Element el in resultLookup)
            {
                addRevitSystemEntry(el);
            }
        }

        private void addRevitSystemEntry(Element systemTypeElement)
        {
            if (!checkForNullElement(systemTypeElement))
            {
                int elementId = systemTypeElement.Id.IntegerValue;
                String elementName = systemTypeElement.Name;

                KeyValuePair<int, String> systemTypeMapping = new KeyValuePair<int, String>(elementId, elementName);
                // KeyValuePair equality compares both id and name, so only an identical pair
                // counts as a duplicate.
                if (!lstRevitSystemTypes.Contains(systemTypeMapping))
                {
                    lstRevitSystemTypes.Add(systemTypeMapping);
                }
            }
        }

        public void applyMappingToList(KeyValuePair<int, String> kvpMappingEntry)
        {
            if (!lstSystemMappings.Contains(kvpMappingEntry))
            {
                lstSystemMappings.Add(kvpMappingEntry);
            }
        }

        public void addElementToFinalMapping(Element element, String fabServiceName)
        {
            // An element whose service has no system mapping is not stored, so it keeps its
            // system type.
            if (!checkForNullElement(element) && lstSystemMappings.Exists(item => item.Value == fabServiceName))
            {
                ElementId elementId = element.Id;
                ElementId assocRevitSystemId = getRevitSystemTypeId(fabServiceName);
                KeyValuePair<ElementId, ElementId> elementToSystemKvp = new KeyValuePair<ElementId, ElementId>(elementId, assocRevitSystemId);
                if (!lstElementToSystem.Contains(elementToSystemKvp))
                {
                    lstElementToSystem.Add(elementToSystemKvp);
                }
            }
        }

        private ElementId getRevitSystemTypeId(String fabServiceName)
        {
            // Only called for a service that has a mapping.
            KeyValuePair<int, String> selectedMapping = lstSystemMappings.Find(item => item.Value == fabServiceName);
            // Find returns a default pair with Key 0 when nothing matches, which the Exists check
            // in the caller rules out. If a service has several mappings, the first one wins.
            return new ElementId(selectedMapping.Key);
        }

        private bool checkForNullElement(Element systemTypeElement)
        {
            bool retval = false;
            if (systemTypeElement == null)
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// lstElementToSystem is not emptied, so recorded element pairs survive this call.
        /// </summary>
        public void clear()
        {
            lstFabServiceNames.Clear();
            lstRevitSystemTypes.Clear();
            lstSystemMappings.Clear();
        }

        /// <summary>
        /// Parameter.Set changes the document, so Revit requires an open transaction around this
        /// call.
        /// </summary>
        public void applySystemToElements()
        {
            foreach (KeyValuePair<ElementId, ElementId> kvp in lstElementToSystem)
            {
                Parameter revitParameter = null;
                ElementId systemTypeId = kvp.Value;
                ElementId elementToEditId = kvp.Key;
                Element elementToEdit = ImportCmd.ActiveDocument.GetElement(elementToEditId);
                // For curves, the parameter depends on the curve type: duct, pipe or cable tray.
                // Other curve types get no parameter and are left unchanged.
                if (elementToEdit is MEPCurve)
                {
                    MEPCurve mepCurve = (MEPCurve)elementToEdit;
                    ElementId mepCurveTypeId = mepCurve.GetTypeId();
                    MEPCurveType mepcurveTypeEntry = (MEPCurveType) ImportCmd.ActiveDocument.GetElement(mepCurveTypeId);
                    if (mepcurveTypeEntry is DuctType)
                    {
                        revitParameter = elementToEdit.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
                    }
                    else if (mepcurveTypeEntry is PipeType)
                    {
                        revitParameter = elementToEdit.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                    }
                    else if (mepcurveTypeEntry is CableTrayType)
                    {
                        revitParameter = elementToEdit.get_Parameter(BuiltInParameter.RBS_CABLETRAY_SYSTEM_TYPE_PARAM);
                    }
                }
                else if (elementToEdit is FamilyInstance)
                {
                    // Every family instance uses this one built-in parameter, whatever its
                    // category.
                    revitParameter = elementToEdit.get_Parameter(BuiltInParameter.RBS_FAMILY_INSTANCE_PANEL_CABLE_TRAY_CONNECTOR_SYSTEM_TYPE_PARAM_PARAM);
                }

                // Elements that lack the parameter, or are of another class, are skipped without
                // notice.
                if (revitParameter != null)
                {
                    revitParameter.Set(systemTypeId);
                }
            }
        }

        /// <summary>
        /// Builds one line per parameter of the element and shows them all together in a message
        /// box.
        /// </summary>
        private void GetElementParameterInformation(Document document, Element element)
        {
            StringBuilder information = new System.Text.StringBuilder();

            foreach (Parameter parameter in element.Parameters)
            {
                information.AppendLine(GetParameterInformation(parameter, document));
            }

            System.Windows.Forms.MessageBox.Show(information.ToString(), "Revit", System.Windows.Forms.MessageBoxButtons.OK);
        }

        private String GetParameterInformation(Parameter para, Document document)
        {
            // Each line reads as the name, a tab, " : " and the value, then the storage kind. For
            // an ElementId, an id of 0 or more is shown by element name and a negative id as the
            // number, such as -1. The default case replaces the whole line, name included.
            String info = para.Definition.Name + "\t";

            switch (para.StorageType)
            {
                case StorageType.Double:
                    info += " : " + para.AsValueString() + " Storage: Double";
                    break;
                case StorageType.ElementId:
                    ElementId id = para.AsElementId();

                    if (id.IntegerValue >= 0)
                    {
                        info += " : " + document.get_Element(id).Name + "Storage: Elementid";
                    }
                    else
                    {
                        info += " : " + id.IntegerValue.ToString() + "Storage: Elementid";
                    }
                    break;
                case StorageType.Integer:
                    if (ParameterType.YesNo == para.Definition.ParameterType)
                    {
                        if (para.AsInteger() == 0)
                        {
                            info += " : False Storage: Int";
                        }
                        else
                        {
                            info += " : True" + "Storage: Int";
                        }
                    }
                    else
                    {
                        info += " : " + para.AsInteger() + " Storage: Int";
                    }
                    break;
                case StorageType.String:
                    info += " : " + para.AsString() + " Storage: String";
                    break;
                default:
                    info = "Unexposed parameter.";
                    break;
            }

            return info;
        }
    }
}
