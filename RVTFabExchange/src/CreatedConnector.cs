/*
 * Two small records the importer keeps while building Revit elements: a non-null Revit connector
 * tagged with the kind of element it came from, and a created MEP curve paired with the straight
 * segment between its two imported end points, which is used to test whether a point lies on that
 * segment.
 */
using System;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RVTFabExchange
{
    internal class CreatedConnector
    {
        public enum ModelType
        {
            MEPCurve = 0,
            NeedMEPCurve,
            NeedFitting
        }

        private ModelType type = ModelType.NeedFitting;
        private Connector connector = null;

        public ModelType Type { get { return type; } }
        public Connector Connector { get { return connector; } }

        public CreatedConnector(Autodesk.Revit.DB.Connector connector, ModelType type)
        {
            // A null connector is refused here, so Connector and RequireConnector never yield null
            // afterwards.
            if (connector == null) throw new InvalidOperationException();
            this.connector = connector;
            this.type = type;
        }

        public Autodesk.Revit.DB.Connector RequireConnector()
        {
            if (connector == null) throw new InvalidOperationException();
            return connector;
        }
    }

    internal class CreatedCurveSegment
    {
        private MEPCurve mEPCurve;
        private XYZ p0;
        private XYZ p1;
        private LineSegment segment;

        public LineSegment Segment
        {
            get { return segment; }
        }

        public MEPCurve MEPCurveInstance
        {
            get { return mEPCurve; }
        }

        public CreatedCurveSegment(MEPCurve mEPCurve, XYZ point0, XYZ point1)
        {
            this.mEPCurve = mEPCurve;
            segment = new LineSegment(point0, point1);
        }

        internal bool IsLocatedOn(XYZ p)
        {
            XYZ p0 = null;
            XYZ p1 = null;
            XYZ p2 = null;
            // Only the boolean is used: the three out points are discarded, and the on-segment
            // tolerance is 0.0001.
            return segment.IsOnLineSegment(p, out p0, out p1, out p2, 0.0001);
        }
    }
}
