// Stand-in for the host program's API (runs, run types, MEP models and systems), written so that
// the add-in can run without the host. A run is its list of points (two for a straight run) and
// its width axis; its two End connectors sit at the first and last point. A tap joined to the run
// adds a Curve connector where the tap meets it, kept in the run's axis frame so that it follows
// the run; it lasts while the tap is joined to it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class MEPCurve : HostObject
    {
        internal List<XYZ> m_points;
        internal XYZ m_widthAxis;
        private readonly Connector[] m_ends;
        internal readonly List<Connector> m_taps = new List<Connector>();

        internal MEPCurve(Document document, MEPCurveType type, IList<XYZ> points)
            : base(document)
        {
            if (points == null || points.Count < 2 || points[0].IsAlmostEqualTo(points[points.Count - 1]))
            {
                throw new ArgumentException("A run needs two distinct end points.");
            }
            m_typeId = type.Id;
            m_name = type.Name;
            m_category = type.Category;
            m_points = new List<XYZ>(points);
            m_widthAxis = DefaultWidthAxis(points[points.Count - 1] - points[0]);
            ConnectorDef def = new ConnectorDef();
            def.Shape = type.m_shape;
            def.Domain = type.m_domain;
            if (def.Shape == ConnectorProfileType.Round)
            {
                def.DiameterParam = "Diameter";
                AddParameter("Diameter", BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double, ParameterType.Length, BuiltInParameterGroup.PG_GEOMETRY, 1.0);
            }
            else
            {
                def.WidthParam = "Width";
                def.HeightParam = "Height";
                AddParameter("Width", BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, ParameterType.Length, BuiltInParameterGroup.PG_GEOMETRY, 1.0);
                AddParameter("Height", BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, ParameterType.Length, BuiltInParameterGroup.PG_GEOMETRY, 1.0);
            }
            if (type.m_domain != Domain.DomainCableTrayConduit)
            {
                AddParameter("Insulation Thickness", BuiltInParameter.RBS_CURVE_INSULATION_THICKNESS_PARAM, StorageType.Double, ParameterType.Length, BuiltInParameterGroup.PG_INSULATION, 0.0);
            }
            if (type.m_domain == Domain.DomainHvac)
            {
                AddParameter("Lining Thickness", BuiltInParameter.RBS_CURVE_LINING_THICKNESS_PARAM, StorageType.Double, ParameterType.Length, BuiltInParameterGroup.PG_LINING, 0.0);
                AddParameter("System Type", BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, StorageType.ElementId, ParameterType.Invalid, BuiltInParameterGroup.PG_IDENTITY_DATA, ElementId.InvalidElementId);
            }
            else if (type.m_domain == Domain.DomainPiping)
            {
                AddParameter("System Type", BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, StorageType.ElementId, ParameterType.Invalid, BuiltInParameterGroup.PG_IDENTITY_DATA, ElementId.InvalidElementId);
            }
            m_ends = new Connector[] { new Connector(this, def), new Connector(this, def.Copy()) };
        }

        public ConnectorManager ConnectorManager { get { return new ConnectorManager(this); } }
        public override Location Location { get { return new LocationCurve(this); } }

        /// <summary>
        /// The level returned here is the first Level found among the document's elements,
        /// whichever level the run was placed on, unlike Revit, which gives the level the run
        /// itself refers to.
        /// </summary>
        public Level ReferenceLevel
        {
            get
            {
                foreach (Element element in m_document.m_elements)
                {
                    if (element is Level)
                    {
                        return (Level)element;
                    }
                }
                return null;
            }
        }

        public MEPSystem MEPSystem
        {
            get { return m_ends[0].MEPSystem ?? m_ends[1].MEPSystem; }
        }

        internal override IEnumerable<Connector> GetConnectors()
        {
            return m_ends.Concat(m_taps.Where(tap => tap.IsConnected));
        }

        // A connector on the run at the tap's connector, facing it, of the same shape and size.
        internal Connector AddTapConnector(Connector tapSide)
        {
            Transform inverse = AxisFrame().Inverse;
            Transform frame = tapSide.CoordinateSystem;
            ConnectorDef def = new ConnectorDef();
            def.Origin = inverse.OfPoint(frame.Origin);
            def.Direction = inverse.OfVector(-frame.BasisZ);
            def.WidthAxis = inverse.OfVector(frame.BasisX);
            def.Shape = tapSide.Shape;
            def.Width = tapSide.Width;
            def.Height = tapSide.Height;
            def.Diameter = tapSide.Radius * 2.0;
            def.Domain = m_ends[0].Domain;
            Connector connector = new Connector(this, def);
            m_taps.Add(connector);
            return connector;
        }

        internal override Transform GetConnectorFrame(Connector connector)
        {
            if (m_taps.Contains(connector))
            {
                return connector.m_def.Frame(AxisFrame());
            }
            int last = m_points.Count - 1;
            if (connector == m_ends[0])
            {
                return MakeFrame(m_points[0], m_points[0] - m_points[1], m_widthAxis);
            }
            return MakeFrame(m_points[last], m_points[last] - m_points[last - 1], m_widthAxis);
        }

        // Moves that end of the run; the width axis stays as near to the old one as the new
        // direction allows.
        internal override void SetConnectorOrigin(Connector connector, XYZ origin)
        {
            List<XYZ> points = new List<XYZ>(m_points);
            points[connector == m_ends[0] ? 0 : points.Count - 1] = origin;
            XYZ direction = (points[points.Count - 1] - points[0]).Normalize();
            if (direction.IsZeroLength())
            {
                throw new ArgumentException("The run would have no length.");
            }
            XYZ axis = (m_widthAxis - direction * m_widthAxis.DotProduct(direction)).Normalize();
            SetShape(points, axis.IsZeroLength() ? DefaultWidthAxis(direction) : axis);
        }

        internal override void ApplyTransform(Transform transform)
        {
            List<XYZ> points = new List<XYZ>();
            foreach (XYZ point in m_points)
            {
                points.Add(transform.OfPoint(point));
            }
            SetShape(points, transform.OfVector(m_widthAxis).Normalize());
        }

        internal void SetShape(List<XYZ> points, XYZ widthAxis)
        {
            List<XYZ> oldPoints = m_points;
            XYZ oldAxis = m_widthAxis;
            m_document.Record(delegate { m_points = oldPoints; m_widthAxis = oldAxis; });
            m_points = points;
            m_widthAxis = widthAxis;
        }

        // Section size across the width axis and across the other one.
        private void GetSection(out double width, out double height)
        {
            Connector end = m_ends[0];
            if (end.Shape == ConnectorProfileType.Round)
            {
                width = height = end.Radius * 2.0;
            }
            else
            {
                width = end.Width;
                height = end.Height;
            }
        }

        private Transform AxisFrame()
        {
            XYZ start = m_points[0];
            return MakeFrame(start, m_points[m_points.Count - 1] - start, m_widthAxis);
        }

        // A box along the run axis (from the first to the last point), sized by the section.
        public override GeometryElement get_Geometry(Options options)
        {
            double width, height;
            GetSection(out width, out height);
            double length = m_points[0].DistanceTo(m_points[m_points.Count - 1]);
            Solid box = Solid.CreateBox(AxisFrame(), new XYZ(-width / 2, -height / 2, 0), new XYZ(width / 2, height / 2, length));
            return new GeometryElement(new GeometryObject[] { box });
        }

        internal override bool GetBounds(out XYZ min, out XYZ max)
        {
            double width, height;
            GetSection(out width, out height);
            double length = m_points[0].DistanceTo(m_points[m_points.Count - 1]);
            return BoxBounds(AxisFrame(), new XYZ(-width / 2, -height / 2, 0), new XYZ(width / 2, height / 2, length), out min, out max);
        }

        internal static bool BoxBounds(Transform frame, XYZ low, XYZ high, out XYZ min, out XYZ max)
        {
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i < 8; i++)
            {
                XYZ corner = frame.OfPoint(new XYZ((i & 1) == 0 ? low.X : high.X, (i & 2) == 0 ? low.Y : high.Y, (i & 4) == 0 ? low.Z : high.Z));
                for (int k = 0; k < 3; k++)
                {
                    lo[k] = Math.Min(lo[k], corner[k]);
                    hi[k] = Math.Max(hi[k], corner[k]);
                }
            }
            min = new XYZ(lo[0], lo[1], lo[2]);
            max = new XYZ(hi[0], hi[1], hi[2]);
            return true;
        }
    }

    public class MEPCurveType : ElementType
    {
        internal ConnectorProfileType m_shape;
        internal Domain m_domain;
        private readonly Dictionary<string, FamilySymbol> m_routing = new Dictionary<string, FamilySymbol>();

        internal MEPCurveType(Document document, string name, string category, ConnectorProfileType shape, Domain domain)
            : base(document)
        {
            m_name = name;
            m_category = new Category(category);
            m_shape = shape;
            m_domain = domain;
        }

        // The fitting the host places for a kind of junction (Elbow, Tee, ...) on runs of this type.
        internal FamilySymbol GetRouting(string kind)
        {
            FamilySymbol symbol;
            m_routing.TryGetValue(kind, out symbol);
            return symbol;
        }

        internal void SetRouting(string kind, FamilySymbol symbol)
        {
            FamilySymbol old = GetRouting(kind);
            m_document.Record(delegate { m_routing[kind] = old; });
            m_routing[kind] = symbol;
        }
    }

    public class MEPModel
    {
        internal readonly FamilyInstance m_owner;

        internal MEPModel(FamilyInstance owner)
        {
            m_owner = owner;
        }

        public ConnectorManager ConnectorManager { get { return new ConnectorManager(m_owner); } }
    }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(FamilyInstance owner, PartType partType)
            : base(owner)
        {
            PartType = partType;
        }

        public PartType PartType { get; private set; }
    }

    public class MEPSystemType : ElementType
    {
        internal MEPSystemType(Document document, string name, string category)
            : base(document)
        {
            m_name = name;
            m_category = new Category(category);
        }
    }

    public class MEPSystem : Element
    {
        internal Connector m_base;

        internal MEPSystem(Document document, string name, string category, Connector baseConnector)
            : base(document)
        {
            m_name = name;
            m_category = new Category(category);
            m_base = baseConnector;
        }

        internal bool IsInDocument { get { return m_document.GetElement(m_id) == this; } }

        public Connector BaseEquipmentConnector { get { return m_base; } }
        public FamilyInstance BaseEquipment { get { return m_base == null ? null : m_base.Owner as FamilyInstance; } }

        // Every element with a connector in this system.
        public ElementSet Elements
        {
            get
            {
                ElementSet set = new ElementSet();
                foreach (Element element in m_document.m_elements)
                {
                    foreach (Connector connector in element.GetConnectors())
                    {
                        if (connector.MEPSystem == this)
                        {
                            set.Insert(element);
                            break;
                        }
                    }
                }
                return set;
            }
        }

        // Puts the given connectors in the system, and with them whatever runs and fittings
        // connect them (the network between them).
        internal void Gather(IEnumerable<Connector> start)
        {
            Domain domain = m_base.Domain;
            Queue<Connector> queue = new Queue<Connector>(start);
            HashSet<Connector> seen = new HashSet<Connector>();
            while (queue.Count > 0)
            {
                Connector connector = queue.Dequeue();
                if (connector.Domain != domain || !seen.Add(connector))
                {
                    continue;
                }
                connector.SetSystem(this);
                foreach (Connector other in connector.m_refs)
                {
                    queue.Enqueue(other);
                }
                Element owner = connector.Owner;
                FamilyInstance instance = owner as FamilyInstance;
                if (owner is MEPCurve || (instance != null && instance.MEPModel is MechanicalFitting))
                {
                    foreach (Connector sibling in owner.GetConnectors())
                    {
                        queue.Enqueue(sibling);
                    }
                }
            }
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        internal Duct(Document document, DuctType type, IList<XYZ> points)
            : base(document, type, points)
        {
        }

        public DuctType DuctType { get { return m_document.GetElement(m_typeId) as DuctType; } }
    }

    public class FlexDuct : MEPCurve
    {
        internal FlexDuct(Document document, FlexDuctType type, IList<XYZ> points)
            : base(document, type, points)
        {
        }

        public IList<XYZ> Points { get { return new List<XYZ>(m_points); } }
    }

    public class DuctType : MEPCurveType
    {
        internal DuctType(Document document, string name, ConnectorProfileType shape)
            : base(document, name, "Ducts", shape, Domain.DomainHvac)
        {
        }

        public FamilySymbol Elbow { set { SetRouting("Elbow", value); } }
        public FamilySymbol Tee { set { SetRouting("Tee", value); } }
        public FamilySymbol Cross { set { SetRouting("Cross", value); } }
        public FamilySymbol Tap { set { SetRouting("Tap", value); } }
        public FamilySymbol Transition { set { SetRouting("Transition", value); } }
        public FamilySymbol Union { set { SetRouting("Union", value); } }
        public FamilySymbol MultiShapeTransition { set { SetRouting("MultiShapeTransition", value); } }
    }

    public class FlexDuctType : MEPCurveType
    {
        internal FlexDuctType(Document document, string name, ConnectorProfileType shape)
            : base(document, name, "Flex Ducts", shape, Domain.DomainHvac)
        {
        }
    }

    public class MechanicalSystemType : MEPSystemType
    {
        internal DuctSystemType m_ductSystemType;

        internal MechanicalSystemType(Document document, string name, DuctSystemType systemType)
            : base(document, name, "Duct Systems")
        {
            m_ductSystemType = systemType;
        }
    }

    public class MechanicalSystem : MEPSystem
    {
        internal MechanicalSystem(Document document, string name, Connector baseConnector, DuctSystemType systemType)
            : base(document, name, "Duct Systems", baseConnector)
        {
            SystemType = systemType;
        }

        public DuctSystemType SystemType { get; private set; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        internal Pipe(Document document, PipeType type, IList<XYZ> points)
            : base(document, type, points)
        {
        }

        public PipeType PipeType { get { return m_document.GetElement(m_typeId) as PipeType; } }
    }

    public class FlexPipe : MEPCurve
    {
        internal FlexPipe(Document document, FlexPipeType type, IList<XYZ> points)
            : base(document, type, points)
        {
        }

        public IList<XYZ> Points { get { return new List<XYZ>(m_points); } }
    }

    public class PipeType : MEPCurveType
    {
        internal PipeType(Document document, string name)
            : base(document, name, "Pipes", ConnectorProfileType.Round, Domain.DomainPiping)
        {
        }

        public FamilySymbol Elbow { set { SetRouting("Elbow", value); } }
        public FamilySymbol Tee { set { SetRouting("Tee", value); } }
        public FamilySymbol Cross { set { SetRouting("Cross", value); } }
        public FamilySymbol Tap { set { SetRouting("Tap", value); } }
        public FamilySymbol Transition { set { SetRouting("Transition", value); } }
        public FamilySymbol Union { set { SetRouting("Union", value); } }
    }

    public class FlexPipeType : MEPCurveType
    {
        internal FlexPipeType(Document document, string name)
            : base(document, name, "Flex Pipes", ConnectorProfileType.Round, Domain.DomainPiping)
        {
        }
    }

    public class PipingSystemType : MEPSystemType
    {
        internal PipeSystemType m_pipeSystemType;

        internal PipingSystemType(Document document, string name, PipeSystemType systemType)
            : base(document, name, "Piping Systems")
        {
            m_pipeSystemType = systemType;
        }
    }

    public class PipingSystem : MEPSystem
    {
        internal PipingSystem(Document document, string name, Connector baseConnector, PipeSystemType systemType)
            : base(document, name, "Piping Systems", baseConnector)
        {
            SystemType = systemType;
        }

        public PipeSystemType SystemType { get; private set; }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve
    {
        internal CableTray(Document document, CableTrayType type, IList<XYZ> points)
            : base(document, type, points)
        {
        }

        public static bool IsValidCableTrayType(Document document, ElementId typeId)
        {
            return document.GetElement(typeId) is CableTrayType;
        }

        // An invalid type id (-1) takes the document's first cable tray type; the level is ignored.
        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            CableTrayType type = document.GetElement(cableTrayType) as CableTrayType;
            if (type == null && cableTrayType.IntegerValue == -1)
            {
                type = document.FirstOf<CableTrayType>();
            }
            if (type == null)
            {
                throw new ArgumentException("The id is not a cable tray type.");
            }
            return document.AddElement(new CableTray(document, type, new XYZ[] { startPoint, endPoint }));
        }
    }

    public class CableTrayType : MEPCurveType
    {
        internal CableTrayType(Document document, string name)
            : base(document, name, "Cable Trays", ConnectorProfileType.Rectangular, Domain.DomainCableTrayConduit)
        {
        }

        public FamilySymbol Elbow { set { SetRouting("Elbow", value); } }
        public FamilySymbol Tee { set { SetRouting("Tee", value); } }
        public FamilySymbol Cross { set { SetRouting("Cross", value); } }
        public FamilySymbol Transition { set { SetRouting("Transition", value); } }
    }
}
