using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVTFabExchange.Import
{
    class XyzComparer : IEqualityComparer<XYZ>  
    {  
        public bool Equals(XYZ pt1, XYZ pt2)  
        {
            // Equality uses Revit's tolerance, but the hash truncates to thousandths. Two points
            // inside the tolerance can fall on different sides of a 0.001 step and hash
            // differently, so distinct-style lookups may miss them.
            return pt1.IsAlmostEqualTo(pt2);
        }  
  
        public int GetHashCode(XYZ pt)  
        {
            // For example, X = 1.2345 gives 1234. The cast truncates toward zero.
            var x = (int)(pt.X * 1000);
            var y = (int)(pt.Y * 1000);
            var z = (int)(pt.Z * 1000);

            return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
        }
    }
}
