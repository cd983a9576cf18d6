using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVTFabExchange.Import
{
    class XyzComparer : IEqualityComparer<XYZ>  
    {  
        public bool Equals(XYZ pt1, XYZ pt2)  
        {
            // Equality uses Revit's tolerance, so points only almost equal are equal.
            return pt1.IsAlmostEqualTo(pt2);
        }  
  
        public int GetHashCode(XYZ pt)  
        {
            // Points equal within the tolerance can lie on either side of any rounding step, so
            // every point gets the same hash and lookups fall back to Equals.
            return 0;
        }
    }
}
