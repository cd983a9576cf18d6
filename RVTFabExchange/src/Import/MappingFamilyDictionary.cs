/*
 * A dictionary keyed by imported item name, whose values are MappingFamily records holding the
 * Revit family name and type, host face type, flip and hand-oriented flags, and that item's
 * dimension mappings. MappingFamily(name) gets or creates an entry and is used both for lookups
 * and while loading. ReadXml loads a binary bXML file and overwrites matching entries field by
 * field. WriteXml saves every entry that has a family name. InitTagArray registers the tags of
 * both this class and MappingDimensions and must run before any tag-based access.
 */
using System;
using System.Collections.Generic;
using bXMLManaged;

namespace RVTFabExchange.Import
{
    // =========================================================================
    public class MappingFamilyDictionary : Dictionary<String, MappingFamily>
    {
        /// <summary>
        /// Get-or-create: an unknown name adds a fresh MappingFamily, so this never returns null
        /// but does grow the dictionary. A null name throws ArgumentNullException from Dictionary.
        /// </summary>
        public MappingFamily MappingFamily(String impItemName)
        {
            MappingFamily mf;
            if (!TryGetValue(impItemName,out mf))
            {
                mf = new MappingFamily();
                Add(impItemName, mf);
            }

            return mf;
        }

        /// <summary>
        /// Returns the live list, so callers edit it in place. Changing the family or the type
        /// discards the dimension mappings and host face, which belonged to the old family. For
        /// example, stored "A"/"X" called with "A"/"Y" makes changed true and clears them.
        /// </summary>
        public MappingDimensions DimensionMappings(String impItemName, String familyName, String familyType)
        {
            var mfd = MappingFamily(impItemName);
            // Each comparison is made before its field is overwritten, and |= keeps a change found
            // in either field.
            var changed = mfd.FamilyName != familyName;

            mfd.FamilyName = familyName;
            changed |= mfd.FamilyType != familyType;
            mfd.FamilyType = familyType;
            if (changed)
            {
                mfd.itemDimensionMappings.Clear();
                mfd.HostFaceType = HostFaceType.None;
            }

            return mfd.itemDimensionMappings;
        }

        /// <summary>
        /// Unlike the three-argument overload, this never resets the mappings.
        /// </summary>
        public MappingDimensions DimensionMappings( String itemName)
        {
            return MappingFamily(itemName).itemDimensionMappings;
        }


        /// <summary>
        /// Hides Dictionary.Clear rather than overriding it, so a call through a
        /// Dictionary&lt;String, MappingFamily&gt; reference skips nulling the mapping lists.
        /// </summary>
        public new void Clear()
        {
            foreach (var item in this)
                item.Value.itemDimensionMappings = null;

            base.Clear();
        }

        // =========================================================================
        /// <summary>
        /// Tags for save-reload import xml file.
        /// </summary>
        public enum XmlTags
        {
            /// <summary>
            /// Ids start at 0. MappingDimensions.XmlTags continues from NO_OF_TAGS, so adding a tag
            /// here shifts all of those ids.
            /// </summary>
            SLX_DOC,
            SLX_ITEMS,
            SLX_ITEM,
            SLX_REVITFAMILYNAME,
            SLX_REVITFAMILYTYPE,
            SLX_REVITHOSTFACETYPE,
            SLX_REVITFLIP,
            SLX_REVITHANDORIENTED,
            NO_OF_TAGS,
        }

        /// <summary>
        /// Also registers the MappingDimensions tags, so one call covers every tag in the file.
        /// </summary>
        public static void InitTagArray(bXMLWrapper bXMLWriter)
        {
            bXMLWriter.AddTag((int)XmlTags.SLX_DOC, "doc");
            bXMLWriter.AddTag((int)XmlTags.SLX_ITEMS, "items");
            bXMLWriter.AddTag((int)XmlTags.SLX_ITEM, "item");
            bXMLWriter.AddTag((int)XmlTags.SLX_REVITFAMILYNAME, "revit_family_name");
            bXMLWriter.AddTag((int)XmlTags.SLX_REVITFAMILYTYPE, "revit_family_type");
            bXMLWriter.AddTag((int)XmlTags.SLX_REVITHOSTFACETYPE, "host_face_type");
            bXMLWriter.AddTag((int)XmlTags.SLX_REVITFLIP, "revit_flip");
            bXMLWriter.AddTag((int)XmlTags.SLX_REVITHANDORIENTED, "revit_handoriented");

            MappingDimensions.InitTagArray(bXMLWriter);
        }

        // =========================================================================
        public void ReadXml(String fileName)
        {
            // The wrapper is sized with MappingDimensions.XmlTags.NO_OF_TAGS, which counts the
            // tags of both enums.
            var bXMLReader = new bXMLWrapper(fileName, (int)MappingDimensions.XmlTags.NO_OF_TAGS);
            bXMLReader.bXMLFile_ReadBinary();

            // Tags are registered after the binary load but before the first GetChildByTag or
            // attribute lookup.
            InitTagArray(bXMLReader);

            // Get handle of root element..
            IntPtr familiesEntry = bXMLReader.RootElement();
            if (familiesEntry != IntPtr.Zero)
            {
                bXMLReader.Lock(familiesEntry);

                IntPtr slx_items = bXMLReader.GetChildByTag(familiesEntry, (int)XmlTags.SLX_ITEMS);

                if (slx_items != IntPtr.Zero)
                {
                    bXMLReader.Lock(slx_items);

                    // Go through all items
                    int noOfItems = bXMLReader.ChildCount(slx_items);
                    for (int item_no = 0; item_no < noOfItems; ++item_no)
                    {
                        IntPtr slx_item = bXMLReader.GetChildByIndex(slx_items, item_no);
                        bXMLReader.Lock(slx_item);
                        
                        var revitFamilyName     = bXMLReader.GetTextAttribute(slx_item, (int)XmlTags.SLX_REVITFAMILYNAME);
                        var revitFamilyType     = bXMLReader.GetTextAttribute(slx_item, (int)XmlTags.SLX_REVITFAMILYTYPE);
                        var revitHostface       = bXMLReader.GetTextAttribute(slx_item, (int)XmlTags.SLX_REVITHOSTFACETYPE);
                        var revitFlip           = bXMLReader.GetTextAttribute(slx_item, (int)XmlTags.SLX_REVITFLIP);
                        var revitHandOriented   = bXMLReader.GetTextAttribute(slx_item, (int)XmlTags.SLX_REVITHANDORIENTED);
                        // The item's text is the dictionary key. An existing entry with this name
                        // is reused, and its dimension list is rebuilt because
                        // MappingDimensions.ReadXml clears it first.
                        var impItemName         = bXMLReader.GetTextData(slx_item);

                        MappingFamily mf = MappingFamily(impItemName);
                        mf.FamilyName           = revitFamilyName;
                        mf.FamilyType           = revitFamilyType;
                        // Defaults when an attribute is missing or not a defined name: host face
                        // None, Flip false, HandOriented true. Enum.IsDefined is case-sensitive
                        // while Enum.Parse here ignores case, so "true" in lower case fails the
                        // check and keeps the default.
                        mf.HostFaceType         = HostFaceType.None;
                        if (revitHostface != null && Enum.IsDefined(typeof(HostFaceType),revitHostface))
                            mf.HostFaceType     = (HostFaceType)Enum.Parse(typeof(HostFaceType), revitHostface,true);

                        mf.Flip                 = false;
                        if (revitFlip != null && Enum.IsDefined(typeof(TrueFalseType),revitFlip))
                            mf.Flip             = (TrueFalseType)Enum.Parse(typeof(TrueFalseType), revitFlip,true) == TrueFalseType.True;

                        mf.HandOriented         = true;
                        if (revitHandOriented != null && Enum.IsDefined(typeof(TrueFalseType),revitHandOriented))
                            mf.HandOriented     = (TrueFalseType)Enum.Parse(typeof(TrueFalseType), revitHandOriented,true) == TrueFalseType.True;

                        // Parameters
                        mf.itemDimensionMappings.ReadXml(bXMLReader, slx_item);

                        bXMLReader.Unlock(slx_item, false);
                    }

                    bXMLReader.Unlock(slx_items, false);
                }

                bXMLReader.Unlock(familiesEntry, false);
            }
        }


        // =========================================================================
        public void WriteXml(String fileLocation)
        {
            var bXMLWriter = new bXMLWrapper(fileLocation, (int)MappingDimensions.XmlTags.NO_OF_TAGS);
            InitTagArray(bXMLWriter);
            
            // Create and write root element..
            IntPtr rootEntry = bXMLWriter.AddRootElement((int)XmlTags.SLX_DOC);

            // Create items list
            IntPtr slx_items = bXMLWriter.AddChildElement(rootEntry, (int)XmlTags.SLX_ITEMS);

            foreach (var kvp in this)
            {
                // Entries without a family name, such as ones created only by a lookup, are not
                // saved.
                if (!String.IsNullOrEmpty(kvp.Value.FamilyName))
                {
                    IntPtr slx_item = bXMLWriter.AddChildElement(slx_items, (int)XmlTags.SLX_ITEM);
                    bXMLWriter.SetTextAttribute(slx_item, (int)XmlTags.SLX_REVITFAMILYNAME, kvp.Value.FamilyName);
                    bXMLWriter.SetTextAttribute(slx_item, (int)XmlTags.SLX_REVITFAMILYTYPE, kvp.Value.FamilyType);
                    bXMLWriter.SetTextAttribute(slx_item, (int)XmlTags.SLX_REVITHOSTFACETYPE, kvp.Value.HostFaceType.ToString());
                    bXMLWriter.SetTextAttribute(slx_item, (int)XmlTags.SLX_REVITFLIP, kvp.Value.Flip ? TrueFalseType.True.ToString() : TrueFalseType.False.ToString());
                    bXMLWriter.SetTextAttribute(slx_item, (int)XmlTags.SLX_REVITHANDORIENTED, kvp.Value.HandOriented ? TrueFalseType.True.ToString() : TrueFalseType.False.ToString());
                    // The key goes into the element text, which ReadXml reads back with
                    // GetTextData.
                    bXMLWriter.SetText(slx_item, kvp.Key);

                    kvp.Value.itemDimensionMappings.WriteXml(bXMLWriter, slx_item);

                    // Compression runs only after the item's attributes and dimension children are
                    // all added.
                    bXMLWriter.bXMLElement_Compress(slx_item);
                }
            }

            // The whole tree is written to the file in this single step.
            bXMLWriter.bXMLFile_WriteBinary();
        }

    }
            
    // =========================================================================

}
