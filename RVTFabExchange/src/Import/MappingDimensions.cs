/*
 * Keeps the list of dimension mappings for one imported item and saves and loads it in the bXML
 * tree that MappingFamilyDictionary writes. The XmlTags ids continue from the family-level tags,
 * so both sets register in one wrapper's tag table. ReadXml rebuilds the list from the item's
 * revit_parameters element. WriteXml adds one revit_parameter element per entry, with the map type
 * and either a constant, a formula or an item name. On reading, a Constant takes its value from
 * const_value, or else from the item_name text.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using bXMLManaged;

namespace RVTFabExchange.Import
{
    public class MappingDimensions :  List<MappingDimension>
    {
        // =========================================================================
        /// <summary>
        /// Tags for save-reload import mapping file.
        /// </summary>
        public enum XmlTags
        {
            /// <summary>
            /// Starting at the family-level NO_OF_TAGS keeps the ids of the two enums from
            /// overlapping. NO_OF_TAGS here is the combined count given to the bXMLWrapper
            /// constructor.
            /// </summary>
            SLX_REVITPARAMETERS = (int)MappingFamilyDictionary.XmlTags.NO_OF_TAGS,
            SLX_REVITPARAMETER,
            SLX_ITEMNAME,
            SLX_MAPTYPE,
            SLX_CONSTVALUE,
            NO_OF_TAGS,
        };

        /// <summary>
        /// Reached through MappingFamilyDictionary.InitTagArray after the family tags are
        /// registered. Tag names must match between writing and reading a file.
        /// </summary>
        public static void InitTagArray(bXMLWrapper bXMLWriter)
        {
            bXMLWriter.AddTag((int)XmlTags.SLX_REVITPARAMETERS,      "revit_parameters");
            bXMLWriter.AddTag((int)XmlTags.SLX_REVITPARAMETER,       "revit_parameter");
            bXMLWriter.AddTag((int)XmlTags.SLX_ITEMNAME,             "item_name");
            bXMLWriter.AddTag((int)XmlTags.SLX_MAPTYPE,              "map_type");
            bXMLWriter.AddTag((int)XmlTags.SLX_CONSTVALUE,           "const_value");
        }


        // =========================================================================
        public void ReadXml(bXMLWrapper bXMLReader,IntPtr item_xml)
        {
            Clear();   // clear entry mapping lists
            IntPtr revitParams = bXMLReader.GetChildByTag(item_xml, (int)XmlTags.SLX_REVITPARAMETERS);
            if (revitParams != IntPtr.Zero)
            {
                // Each Lock here is paired with an Unlock at the end of its block, for both the
                // list element and every child.
                bXMLReader.Lock(revitParams);

                int noOfParms = bXMLReader.ChildCount(revitParams);
                for (int par_no = 0; par_no < noOfParms; ++par_no)
                {
                    IntPtr revitParam = bXMLReader.GetChildByIndex(revitParams, par_no);
                    bXMLReader.Lock(revitParam);

                    // The element's text is the Revit parameter name. The item_name and map_type
                    // attributes describe the imported side.
                    var revitParameter = bXMLReader.GetTextData(revitParam);
                    var impParameter = bXMLReader.GetTextAttribute(revitParam, (int)XmlTags.SLX_ITEMNAME);
                    var mapType = bXMLReader.GetTextAttribute(revitParam, (int)XmlTags.SLX_MAPTYPE);
                    
                    // Find this revit dimension name in the list. If found reset its item name
                    // otherwise create an empty entry for it..
                    var mappedParameter = Find(x => x.RevitDimName == revitParameter);
                    // The list was cleared on entry, so a match here happens only when the file
                    // repeats a Revit name. The later record then overwrites the earlier entry's
                    // fields.
                    if (mappedParameter != null)
                        mappedParameter.ImpDimName = "n/a";
                    else
                    {
                        mappedParameter = new MappingDimension(revitParameter, "n/a");
                        this.Add(mappedParameter);
                    }


                    // map_type holds the text that WriteXml produced with DimType.ToString,
                    // converted back here.
                    mappedParameter.DimTypeItem = Constants.DimTypes.GetType(mapType);
                    if (mappedParameter.DimTypeItem == DimType.Constant)
                    {
                        try
                        {
                            // Revit 2012 and higher do double enter double value
                            mappedParameter.ConstValue = bXMLReader.GetRealAttribute(revitParam, (int)XmlTags.SLX_CONSTVALUE);
                            // For example, with no usable const_value and item_name "12.5",
                            // ConstValue becomes 12.5.
                            if (double.IsNaN(mappedParameter.ConstValue))   // earlier versions of Revit stored the value here..
                                mappedParameter.ConstValue = Convert.ToDouble(impParameter);
                            // ImpDimName then shows the constant's text, so 12.5 is displayed as
                            // "12.5".
                            impParameter = mappedParameter.ConstValue.ToString();
                        }
                        catch
                        {   // There was an issue converting the text to double..
                            // so fall back to a dimension mapping
                            mappedParameter.DimTypeItem = DimType.Dimension;
                            mappedParameter.ConstValue = double.NaN;
                            impParameter = "n/a";
                        }
                    }
                    else if (mappedParameter.DimTypeItem == DimType.Calculation)
                    {
                        // For a Calculation, the item_name attribute holds the formula, so it
                        // becomes both Formula and ImpDimName.
                        mappedParameter.Formula = impParameter;
                    }
                    
                    mappedParameter.ImpDimName = impParameter;

                    bXMLReader.Unlock(revitParam, false);
                }

                bXMLReader.Unlock(revitParams, false);
            }
        }

        /// <summary>
        /// Each call adds a new revit_parameters child, so calling it twice for the same item
        /// leaves two such elements.
        /// </summary>
        public void WriteXml(bXMLWrapper bXMLWriter, IntPtr slx_item)
        {
            IntPtr revitParams = bXMLWriter.AddChildElement(slx_item, (int)XmlTags.SLX_REVITPARAMETERS);

            // Write out revit parameters and imported item name and map type
            foreach (MappingDimension paramMap in this)
            {
                IntPtr revitParam = bXMLWriter.AddChildElement(revitParams, (int)XmlTags.SLX_REVITPARAMETER);
                bXMLWriter.SetText(revitParam, paramMap.RevitDimName);
                bXMLWriter.SetTextAttribute(revitParam, (int)XmlTags.SLX_MAPTYPE, paramMap.DimTypeItem.ToString());

                // A Constant writes no item_name. ReadXml later rebuilds ImpDimName from the
                // number.
                if (paramMap.DimTypeItem == DimType.Constant)
                {
                    // store ONLY the constant as an attribute...
                    // double.Parse(result) fails if formula contains operators
                    bXMLWriter.SetRealAttribute(revitParam,(int)XmlTags.SLX_CONSTVALUE,paramMap.ConstValue);
                }
                else if (paramMap.DimTypeItem == DimType.Calculation && paramMap.Formula != null)
                {
                    // A Calculation with a null Formula falls through to the else branch and
                    // writes ImpDimName instead.
                    bXMLWriter.SetTextAttribute(revitParam, (int)XmlTags.SLX_ITEMNAME, paramMap.Formula);
                }
                else
                {
                    // An empty name is written as "n/a", the same placeholder ReadXml uses. A null
                    // ImpDimName is passed on unchanged.
                    bXMLWriter.SetTextAttribute(revitParam,(int)XmlTags.SLX_ITEMNAME,paramMap.ImpDimName == string.Empty ? "n/a" : paramMap.ImpDimName);
                }
            }
        }

    }
}
