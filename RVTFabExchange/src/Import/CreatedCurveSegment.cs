/*
 * Pairs an imported MEPCurve with a LineSegment built from the given start and end points, so the
 * curve can be found from a point that lies on it. IsLocatedOn returns false for a null point
 * instead of passing it to the segment.
 */
using Autodesk.Revit.DB;

namespace RVTFabExchange.Import
{
    internal class CreatedCurveSegment
    {
        #region Fields

        private MEPCurve mepCurveInstance;

        private LineSegment segment;

        #endregion

        #region Properties

        public MEPCurve MEPCurveInstance
        {
            get { return mepCurveInstance; }
        }

        public LineSegment Segment
        {
            get { return segment; }
        }

        #endregion

        #region Creation
        public CreatedCurveSegment(MEPCurve mepCurveInstance, XYZ startPoint, XYZ endPoint)
        {
            this.mepCurveInstance = mepCurveInstance;
            this.segment = new LineSegment(startPoint, endPoint);
        }
        #endregion

        public bool IsLocatedOn(XYZ pt)
        {
            if (pt == null) { return false; }

            return this.segment.IsOnSegment(pt);
        }
    }
}
