/*
 * Holds one mapping between a Revit dimension name and an imported item's dimension name, together
 * with the kind of mapping (DimType), an optional formula and a constant value. Two static
 * comparisons let different lists sort by either name. CompareTo orders entries by Revit name, and
 * Equals compares Revit names ignoring case. A new entry starts as a Dimension mapping with no
 * formula and a NaN constant.
 */
using System;
using Autodesk.Revit.DB;
using bXMLManaged;

namespace RVTFabExchange.Import
{
    // =========================================================================
    public class MappingDimension : IEquatable<MappingDimension>, IComparable<MappingDimension>
    {
        // Mapping list are sorted or by Item name or by Revit name..
        // Allow different mapping lists to have different sort orders
        public static Comparison<MappingDimension> ItemNameComparison = delegate(MappingDimension p1, MappingDimension p2)
        {
            // Uses culture-sensitive string CompareTo, so a null ImpDimName on p1 throws instead
            // of sorting first.
            return p1.ImpDimName.CompareTo(p2.ImpDimName);
        } ;
        
        
        public static Comparison<MappingDimension> RevitNameComparison = delegate(MappingDimension p1, MappingDimension p2)
        {
            // Same shape as ItemNameComparison but keyed on RevitDimName, so one list can be
            // ordered by the Revit side and another by the imported side.
            return p1.RevitDimName.CompareTo(p2.RevitDimName);
        };

        public String    ImpDimName             { get; set; }
        
        public String    Formula                { get; set; }
        
        public String    RevitDimName           { get; set;}
        
        public DimType   DimTypeItem            { get; set; }
        
        /// <summary>
        /// Value to used in Revit when DimTypeItem is Constant (but not for Dimension which use revit value)
        /// </summary>
        public double   ConstValue              { get; set; }


        public bool     NeedsToBeUpdatedInDataGridView { get; set; }

        public MappingDimension(String RevitDimName, String ItemDimName)
        {
            this.ImpDimName         = ItemDimName;
            this.Formula            = null;
            this.RevitDimName        = RevitDimName;
            this.DimTypeItem        = DimType.Dimension;
            // NaN means no constant. MappingDimensions.ReadXml tests for NaN to decide whether to
            // parse the value from the item_name text instead.
            this.ConstValue         = double.NaN;
            NeedsToBeUpdatedInDataGridView = false;
        }

        public bool EqualsImpDimName(String value)
        {
            // Case-insensitive, so "width" matches "Width". ImpDimName must be non-null or this
            // throws.
            return ImpDimName.Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        public int CompareTo(MappingDimension other)
        {
            // If either Revit name is null, the two entries compare as equal, so a sort leaves
            // them in no fixed place relative to each other.
            if (RevitDimName != null && other.RevitDimName != null)
                return RevitDimName.CompareTo(other.RevitDimName);
            else
                return 0;
        }

        public bool Equals(MappingDimension other)
        {
            // Case-insensitive, so "Width" and "WIDTH" are the same entry. Both RevitDimName
            // values must be non-null.
            return other.RevitDimName.Equals(RevitDimName, StringComparison.OrdinalIgnoreCase);
        }

    }

    // =========================================================================

}
