using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// One distinct item name from the import file together with its mapping. Family and
    /// FamilySymbolName live in the shared mapping dictionary under the item name, so a mapping
    /// read from a MAP file or made in the mapping dialog is seen by every reader of the item.
    /// </summary>
    internal class ImpItem
    {
        private readonly string name;
        private readonly MappingFamilyDictionary familyDictionary;
        private readonly List<ImpDimension> itemDimensions = new List<ImpDimension>();
        private FamilySymbol familySymbol;

        public ImpItem(string name, MappingFamilyDictionary familyDictionary)
        {
            this.name = name;
            this.familyDictionary = familyDictionary;
            Shape = ConnectorProfileType.Invalid;
            HostFaceType = HostFaceType.None;
            Handoriented = true;
        }

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Text shown in the item list.
        /// </summary>
        public string Item
        {
            get { return name; }
        }

        public MappingFamilyDictionary FamilyDictionary
        {
            get { return familyDictionary; }
        }

        public string Family
        {
            get
            {
                MappingFamily mappingFamily;
                return familyDictionary.TryGetValue(name, out mappingFamily) ? mappingFamily.FamilyName : null;
            }
            set
            {
                MappingFamily mappingFamily = Mapping(value != null);
                if (mappingFamily != null)
                    mappingFamily.FamilyName = value;
                familySymbol = null;
            }
        }

        /// <summary>
        /// The symbol name, or "MEPCurveType" when Family names a duct, pipe or tray type.
        /// </summary>
        public string FamilySymbolName
        {
            get
            {
                MappingFamily mappingFamily;
                return familyDictionary.TryGetValue(name, out mappingFamily) ? mappingFamily.FamilyType : null;
            }
            set
            {
                MappingFamily mappingFamily = Mapping(value != null);
                if (mappingFamily != null)
                    mappingFamily.FamilyType = value;
                familySymbol = null;
            }
        }

        /// <summary>
        /// The resolved host symbol. Anything else assigned (a symbol name, null) only drops the
        /// cached symbol, so the next reader looks it up again.
        /// </summary>
        public object FamilySymbol
        {
            get { return familySymbol; }
            set { familySymbol = value as FamilySymbol; }
        }

        public HostFaceType HostFaceType { get; set; }

        public bool Flip { get; set; }

        public bool Handoriented { get; set; }

        public ConnectorProfileType Shape { get; set; }

        public List<ImpDimension> ItemDimensions
        {
            get { return itemDimensions; }
        }

        /// <summary>
        /// Drops the mapping of this item.
        /// </summary>
        public void Clear()
        {
            Family = null;
            FamilySymbolName = null;
            HostFaceType = HostFaceType.None;
            Flip = false;
            Handoriented = true;
        }

        public override bool Equals(object obj)
        {
            ImpItem other = obj as ImpItem;
            return other != null && string.Equals(name, other.name);
        }

        public override int GetHashCode()
        {
            return name == null ? 0 : name.GetHashCode();
        }

        private MappingFamily Mapping(bool create)
        {
            MappingFamily mappingFamily;
            if (!familyDictionary.TryGetValue(name, out mappingFamily) && create)
                mappingFamily = familyDictionary.MappingFamily(name);
            return mappingFamily;
        }
    }
}
