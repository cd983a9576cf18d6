using System;

namespace RVTFabExchange.Import
{
    // =========================================================================
    /// <summary>
    /// The family, type and placement chosen for one imported item name, with its dimension
    /// mappings.
    /// </summary>
    public class MappingFamily
    {
        public String FamilyName { get; set; }
        public String FamilyType { get; set; }
        public HostFaceType HostFaceType { get; set; }
        public bool Flip { get; set; }
        public bool HandOriented { get; set; }
        public MappingDimensions itemDimensionMappings = new MappingDimensions();

        public MappingFamily()
        {
            FamilyName = null;
            FamilyType = null;
            HostFaceType = HostFaceType.None;
            Flip = false;
            HandOriented = true;
        }
    }
}
