// Stand-in for the host program's API (Autodesk.Revit.Creation.Document: runs, family instances,
// fittings, systems), written so that the add-in can run without the host.
// A fitting is the routing symbol set on the run type of the first connector given (DuctType.Elbow
// and so on). It is placed so that its first connector lies on the first connector given, facing
// it; it is turned about that connector's axis so that its next connector that is not in line
// faces the matching given connector (or, for parts in a straight line, so that the width axes
// agree). Its size parameters take the sizes of the given connectors, the given runs are
// stretched or shortened along their axes to its connectors, and its connectors are connected
// to the given ones.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly DB.Document m_document;
        private int m_systemNumber;

        internal Document(DB.Document document)
        {
            m_document = document;
        }

        public Duct NewDuct(XYZ point1, XYZ point2, DuctType ductType)
        {
            return m_document.AddElement(new Duct(m_document, Require(ductType), new XYZ[] { point1, point2 }));
        }

        public Pipe NewPipe(XYZ point1, XYZ point2, PipeType pipeType)
        {
            return m_document.AddElement(new Pipe(m_document, Require(pipeType), new XYZ[] { point1, point2 }));
        }

        public FlexDuct NewFlexDuct(IList<XYZ> points, FlexDuctType flexDuctType)
        {
            return m_document.AddElement(new FlexDuct(m_document, Require(flexDuctType), points));
        }

        // A flexible run between two connectors, connected to both.
        public FlexDuct NewFlexDuct(Connector connector1, Connector connector2, FlexDuctType flexDuctType)
        {
            FlexDuct flex = NewFlexDuct(new XYZ[] { connector1.Origin, connector2.Origin }, flexDuctType);
            Join(flex, connector1, connector2);
            return flex;
        }

        public FlexPipe NewFlexPipe(IList<XYZ> points, FlexPipeType flexPipeType)
        {
            return m_document.AddElement(new FlexPipe(m_document, Require(flexPipeType), points));
        }

        public FlexPipe NewFlexPipe(Connector connector1, Connector connector2, FlexPipeType flexPipeType)
        {
            FlexPipe flex = NewFlexPipe(new XYZ[] { connector1.Origin, connector2.Origin }, flexPipeType);
            Join(flex, connector1, connector2);
            return flex;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            return Place(symbol, level, Transform.CreateTranslation(location));
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return Place(symbol, null, Transform.CreateTranslation(location));
        }

        // On a face: at the location, the family's X along the reference direction, its Z along
        // the face normal (up for a face that is not planar).
        public FamilyInstance NewFamilyInstance(Face face, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            if (face == null)
            {
                throw new ArgumentNullException("face");
            }
            PlanarFace planar = face as PlanarFace;
            XYZ normal = planar != null ? planar.Normal : XYZ.BasisZ;
            Transform placement = Element.MakeFrame(location, normal, referenceDirection);
            return Place(symbol, null, placement);
        }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            return NewFitting("Elbow", connector1, connector2);
        }

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2)
        {
            return NewFitting("Union", connector1, connector2);
        }

        // Ends of different shapes take the multi-shape transition where the type has one.
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2)
        {
            if (connector1.Shape != connector2.Shape && RoutingSymbol(connector1, "MultiShapeTransition") != null)
            {
                return NewFitting("MultiShapeTransition", connector1, connector2);
            }
            return NewFitting("Transition", connector1, connector2);
        }

        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3)
        {
            return NewFitting("Tee", connector1, connector2, connector3);
        }

        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4)
        {
            return NewFitting("Cross", connector1, connector2, connector3, connector4);
        }

        // The tap set on the run's type (or else on the branch's), with its first connector on
        // the branch connector; its second connector is joined to a new connector on the run. A
        // type with no tap of its own takes, as a project template's types do, a default: the
        // first type of the first tap family (Tap or TapAdjustable) loaded for the run's domain.
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            MEPCurveType curveType = (MEPCurveType)m_document.GetElement(curve.GetTypeId());
            FamilySymbol symbol = curveType.GetRouting("Tap") ?? RoutingSymbol(connector, "Tap");
            foreach (Element element in m_document.m_elements)
            {
                FamilySymbol tap = element as FamilySymbol;
                FamilyDef def = tap == null ? null : tap.Family.m_def;
                if (symbol == null && def != null && (def.PartType == PartType.Tap || def.PartType == PartType.TapAdjustable)
                    && def.Connectors.Count > 1 && def.Connectors[0].Domain == curveType.m_domain)
                {
                    symbol = tap;
                }
            }
            FamilyInstance fitting = PlaceFitting(symbol, "Tap", new Connector[] { connector });
            Connector mainSide = new List<Connector>(fitting.GetConnectors())[1];
            mainSide.ConnectTo(curve.AddTapConnector(mainSide));
            return fitting;
        }

        public MechanicalSystem NewMechanicalSystem(Connector baseEquipmentConnector, ConnectorSet connectors, DuctSystemType ductSystemType)
        {
            MechanicalSystem system = m_document.AddElement(new MechanicalSystem(m_document, NextSystemName("Mechanical System"), baseEquipmentConnector, ductSystemType));
            Gather(system, baseEquipmentConnector, connectors);
            return system;
        }

        public PipingSystem NewPipingSystem(Connector baseEquipmentConnector, ConnectorSet connectors, PipeSystemType pipingSystemType)
        {
            PipingSystem system = m_document.AddElement(new PipingSystem(m_document, NextSystemName("Piping System"), baseEquipmentConnector, pipingSystemType));
            Gather(system, baseEquipmentConnector, connectors);
            return system;
        }

        private static void Gather(MEPSystem system, Connector baseConnector, ConnectorSet connectors)
        {
            List<Connector> start = new List<Connector>();
            if (baseConnector != null)
            {
                start.Add(baseConnector);
            }
            if (connectors != null)
            {
                start.AddRange(connectors.m_items);
            }
            if (start.Count == 0)
            {
                throw new ArgumentException("A system needs connectors.");
            }
            if (system.m_base == null)
            {
                system.m_base = start[0];
            }
            system.Gather(start);
        }

        private string NextSystemName(string prefix)
        {
            while (true)
            {
                string name = prefix + " " + (++m_systemNumber);
                bool taken = false;
                foreach (Element element in m_document.m_elements)
                {
                    taken |= element is MEPSystem && element.Name == name;
                }
                if (!taken)
                {
                    return name;
                }
            }
        }

        private static T Require<T>(T type) where T : MEPCurveType
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            return type;
        }

        private static void Join(MEPCurve flex, Connector connector1, Connector connector2)
        {
            List<Connector> ends = new List<Connector>(flex.GetConnectors());
            ends[0].ConnectTo(connector1);
            ends[1].ConnectTo(connector2);
        }

        private FamilyInstance Place(FamilySymbol symbol, Level level, Transform placement)
        {
            if (symbol == null)
            {
                throw new ArgumentNullException("symbol");
            }
            if (m_document.GetElement(symbol.Id) != symbol)
            {
                throw new ArgumentException("The family type is not loaded in this document.");
            }
            return m_document.AddElement(new FamilyInstance(m_document, symbol, level, placement));
        }

        // The routing symbol of this kind on the type of the connector's run.
        private FamilySymbol RoutingSymbol(Connector connector, string kind)
        {
            MEPCurveType type = connector == null ? null : m_document.GetElement(connector.Owner.GetTypeId()) as MEPCurveType;
            return type == null ? null : type.GetRouting(kind);
        }

        private FamilyInstance NewFitting(string kind, params Connector[] targets)
        {
            foreach (Connector target in targets)
            {
                if (target == null)
                {
                    throw new ArgumentNullException("connector");
                }
            }
            return PlaceFitting(RoutingSymbol(targets[0], kind), kind, targets);
        }

        private FamilyInstance PlaceFitting(FamilySymbol symbol, string kind, Connector[] targets)
        {
            if (symbol == null)
            {
                throw new InvalidOperationException("No " + kind + " fitting is set on the run type.");
            }
            FamilyDef def = symbol.Family.m_def;
            if (def.Connectors.Count < targets.Length)
            {
                throw new InvalidOperationException("The " + kind + " fitting '" + symbol.Family.Name + "' has too few connectors.");
            }
            MEPCurve firstRun = targets[0].Owner as MEPCurve;
            FamilyInstance fitting = Place(symbol, firstRun == null ? null : firstRun.ReferenceLevel, Match(def.Connectors, targets));

            // Sizes follow the given connectors; a parameter that two connectors share takes the
            // size of the first.
            List<string> sized = new List<string>();
            for (int i = 0; i < targets.Length; i++)
            {
                ConnectorDef c = def.Connectors[i];
                Connector target = targets[i];
                bool round = target.Shape == ConnectorProfileType.Round;
                SetSize(fitting, sized, c.WidthParam, round ? target.Radius * 2 : target.Width);
                SetSize(fitting, sized, c.HeightParam, round ? target.Radius * 2 : target.Height);
                SetSize(fitting, sized, c.DiameterParam, round ? target.Radius * 2 : target.Width);
            }

            // The given runs are stretched or shortened along their axes up to the fitting's
            // connectors; then the connectors join.
            List<Connector> own = new List<Connector>(fitting.GetConnectors());
            for (int i = 0; i < targets.Length; i++)
            {
                Connector target = targets[i];
                MEPCurve run = target.Owner as MEPCurve;
                if (run != null && run.m_points.Count == 2)
                {
                    Transform frame = target.CoordinateSystem;
                    XYZ end = frame.Origin + frame.BasisZ * (own[i].Origin - frame.Origin).DotProduct(frame.BasisZ);
                    XYZ other = run.m_points[target == new List<Connector>(run.GetConnectors())[0] ? 1 : 0];
                    if (!end.IsAlmostEqualTo(frame.Origin) && (end - other).DotProduct(frame.BasisZ) > 1e-9)
                    {
                        target.Origin = end;
                    }
                }
                own[i].ConnectTo(target);
            }
            return fitting;
        }

        private static void SetSize(FamilyInstance fitting, List<string> sized, string parameterName, double value)
        {
            if (parameterName != null && value > 0 && !sized.Contains(parameterName))
            {
                sized.Add(parameterName);
                fitting.get_Parameter(parameterName).Store(value);
            }
        }

        // The placement that puts the family's first connector on the first target, facing it,
        // turned about that axis as the class comment says.
        private static Transform Match(List<ConnectorDef> family, Connector[] targets)
        {
            ConnectorDef first = family[0];
            Transform target = targets[0].CoordinateSystem;
            XYZ axis = -target.BasisZ;

            Transform rotation = Rotation(first.Direction, axis, first.WidthAxis);
            double roll = double.NaN;
            for (int i = 1; i < targets.Length && double.IsNaN(roll); i++)
            {
                roll = AngleAbout(axis, rotation.OfVector(family[i].Direction), -targets[i].CoordinateSystem.BasisZ);
            }
            if (double.IsNaN(roll))
            {
                roll = AngleAbout(axis, rotation.OfVector(first.WidthAxis), target.BasisX);
            }
            if (!double.IsNaN(roll) && roll != 0)
            {
                rotation = Transform.CreateRotationAtPoint(axis, roll, XYZ.Zero).Multiply(rotation);
            }
            rotation.Origin = target.Origin - rotation.OfVector(first.Origin);
            return rotation;
        }

        // The smallest turn taking direction 'from' to 'to'; a half turn is taken about 'spare'.
        private static Transform Rotation(XYZ from, XYZ to, XYZ spare)
        {
            XYZ a = from.Normalize();
            XYZ b = to.Normalize();
            XYZ axis = a.CrossProduct(b);
            double angle = Math.Atan2(axis.GetLength(), a.DotProduct(b));
            if (axis.GetLength() < 1e-9)
            {
                if (angle < Math.PI / 2)
                {
                    return Transform.Identity;
                }
                axis = spare;
            }
            return Transform.CreateRotationAtPoint(axis, angle, XYZ.Zero);
        }

        // The signed angle about 'axis' from 'from' to 'to', both seen across the axis; NaN when
        // either lies along the axis.
        private static double AngleAbout(XYZ axis, XYZ from, XYZ to)
        {
            XYZ n = axis.Normalize();
            XYZ u = from - n * from.DotProduct(n);
            XYZ v = to - n * to.DotProduct(n);
            if (u.GetLength() < 1e-6 || v.GetLength() < 1e-6)
            {
                return double.NaN;
            }
            u = u.Normalize();
            v = v.Normalize();
            return Math.Atan2(n.DotProduct(u.CrossProduct(v)), u.DotProduct(v));
        }
    }
}
