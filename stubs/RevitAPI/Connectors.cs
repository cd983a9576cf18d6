// Stand-in for the host program's API (connectors and their sets), written so that the add-in
// can run without the host. A connector is a live view of its owner: its frame and size are read
// from the owner's placement and parameters each time, and it keeps its identity for good.
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    // One connector as a family file or a run type describes it: frame in the owner's own
    // coordinates, shape, size (a number or the name of a parameter of the owner), domain, flow.
    internal class ConnectorDef
    {
        public XYZ Origin = XYZ.Zero;
        public XYZ Direction = XYZ.BasisZ;
        public XYZ WidthAxis = XYZ.BasisX;
        public ConnectorProfileType Shape = ConnectorProfileType.Round;
        public string WidthParam, HeightParam, DiameterParam;
        public double Width, Height, Diameter;
        public Domain Domain = Domain.DomainHvac;
        public FlowDirectionType Flow = FlowDirectionType.Bidirectional;
        public DuctSystemType DuctSystem = DuctSystemType.Undefined;
        public PipeSystemType PipeSystem = PipeSystemType.Undefined;

        public ConnectorDef Copy()
        {
            return (ConnectorDef)MemberwiseClone();
        }

        // The connector's frame when its owner's own coordinates are placed by this transform.
        public Transform Frame(Transform placement)
        {
            return Element.MakeFrame(placement.OfPoint(Origin), placement.OfVector(Direction), placement.OfVector(WidthAxis));
        }
    }

    public class Connector
    {
        internal readonly Element m_owner;
        internal ConnectorDef m_def;
        internal readonly List<Connector> m_refs = new List<Connector>();
        internal MEPSystem m_system;

        internal Connector(Element owner, ConnectorDef def)
        {
            m_owner = owner;
            m_def = def;
        }

        public Element Owner { get { return m_owner; } }
        public ConnectorType ConnectorType
        {
            get
            {
                MEPCurve run = m_owner as MEPCurve;
                return run != null && run.m_taps.Contains(this) ? ConnectorType.Curve : ConnectorType.End;
            }
        }
        public Domain Domain { get { return m_def.Domain; } }
        public ConnectorProfileType Shape { get { return m_def.Shape; } }
        public FlowDirectionType Direction { get { return m_def.Flow; } }
        public bool IsConnected { get { return m_refs.Count > 0; } }

        public XYZ Origin
        {
            get { return m_owner.GetConnectorFrame(this).Origin; }
            set { m_owner.SetConnectorOrigin(this, value); }
        }

        public Transform CoordinateSystem
        {
            get { return m_owner.GetConnectorFrame(this); }
        }

        /// <summary>
        /// Width and Height give a number for any shape in this stub, read from the named parameter
        /// of the owner or else the fixed size; the Revit API throws InvalidOperationException for
        /// a round connector.
        /// </summary>
        public double Width
        {
            get { return Size(m_def.WidthParam, m_def.Width); }
        }

        public double Height
        {
            get { return Size(m_def.HeightParam, m_def.Height); }
        }

        /// <summary>
        /// Radius is half the diameter parameter or fixed diameter for any shape in this stub; the
        /// Revit API throws InvalidOperationException when the connector is not round.
        /// </summary>
        public double Radius
        {
            get { return Size(m_def.DiameterParam, m_def.Diameter) / 2.0; }
        }

        public MEPSystem MEPSystem
        {
            get { return (m_system != null && m_system.IsInDocument) ? m_system : null; }
        }

        public DuctSystemType DuctSystemType
        {
            get
            {
                MechanicalSystem system = MEPSystem as MechanicalSystem;
                if (system != null)
                {
                    return system.SystemType;
                }
                MechanicalSystemType type = OwnerSystemType() as MechanicalSystemType;
                return type != null ? type.m_ductSystemType : m_def.DuctSystem;
            }
        }

        public PipeSystemType PipeSystemType
        {
            get
            {
                PipingSystem system = MEPSystem as PipingSystem;
                if (system != null)
                {
                    return system.SystemType;
                }
                PipingSystemType type = OwnerSystemType() as PipingSystemType;
                return type != null ? type.m_pipeSystemType : m_def.PipeSystem;
            }
        }

        public ConnectorSet AllRefs
        {
            get
            {
                ConnectorSet set = new ConnectorSet();
                foreach (Connector other in m_refs)
                {
                    set.Insert(other);
                }
                return set;
            }
        }

        public void ConnectTo(Connector other)
        {
            if (other == null || other == this || m_refs.Contains(other))
            {
                return;
            }
            Link(this, other);
            Document document = m_owner.Document;
            if (document != null)
            {
                document.Record(delegate { Unlink(this, other); });
            }
        }

        public void DisconnectFrom(Connector other)
        {
            if (other == null || !m_refs.Contains(other))
            {
                return;
            }
            Unlink(this, other);
            Document document = m_owner.Document;
            if (document != null)
            {
                document.Record(delegate { Link(this, other); });
            }
        }

        internal static void Link(Connector a, Connector b)
        {
            a.m_refs.Add(b);
            b.m_refs.Add(a);
        }

        internal static void Unlink(Connector a, Connector b)
        {
            a.m_refs.Remove(b);
            b.m_refs.Remove(a);
        }

        internal void SetSystem(MEPSystem system)
        {
            MEPSystem old = m_system;
            m_system = system;
            if (m_owner.Document != null)
            {
                m_owner.Document.Record(delegate { m_system = old; });
            }
        }

        private double Size(string parameterName, double fixedValue)
        {
            if (parameterName != null)
            {
                return m_owner.GetDouble(parameterName, fixedValue);
            }
            return fixedValue;
        }

        private Element OwnerSystemType()
        {
            Parameter parameter = m_owner.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)
                ?? m_owner.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            if (parameter == null || m_owner.Document == null)
            {
                return null;
            }
            return m_owner.Document.GetElement(parameter.AsElementId());
        }
    }

    public class ConnectorManager
    {
        private readonly Element m_owner;

        internal ConnectorManager(Element owner)
        {
            m_owner = owner;
        }

        public ConnectorSet Connectors
        {
            get
            {
                ConnectorSet set = new ConnectorSet();
                foreach (Connector connector in m_owner.GetConnectors())
                {
                    set.Insert(connector);
                }
                return set;
            }
        }
    }

    public class ConnectorSet : IEnumerable
    {
        internal readonly List<Connector> m_items = new List<Connector>();

        public int Size { get { return m_items.Count; } }

        public bool Insert(Connector connector)
        {
            if (connector == null || m_items.Contains(connector))
            {
                return false;
            }
            m_items.Add(connector);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        public ConnectorSetIterator ForwardIterator()
        {
            return new ConnectorSetIterator(m_items);
        }
    }

    public class ConnectorSetIterator : ListIterator<Connector>
    {
        internal ConnectorSetIterator(List<Connector> items)
            : base(items)
        {
        }
    }
}
