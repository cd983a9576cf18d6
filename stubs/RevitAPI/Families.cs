// Stand-in for the host program's API (families, family types, placed family instances), written
// so that the add-in can run without the host. A family comes from a family file (FamilyFile.cs);
// an instance is the family's connectors, parameters and box carried by its placement transform.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Builds families, their types and placed instances from a definition read from a family file.
    /// A Family carries its category, a read-only host placement parameter and, for fittings, a
    /// part type parameter. Each FamilyInstance copies the definition's parameters and connectors.
    /// It also keeps a placement transform, from which its box, bounds and connector frames are
    /// derived. Placement and connector-origin changes first record a delegate with the document
    /// that puts the old value back.
    /// </summary>
    public class Family : Element
    {
        internal readonly FamilyDef m_def;
        internal readonly List<FamilySymbol> m_symbols = new List<FamilySymbol>();

        internal Family(Document document, FamilyDef def)
            : base(document)
        {
            m_def = def;
            m_name = def.Name;
            m_category = new Category(def.Category);
            AddParameter("Host", BuiltInParameter.HOST_PLACEMENT_TYPE, StorageType.Integer, ParameterType.Integer, BuiltInParameterGroup.PG_CONSTRAINTS, (int)def.Placement).IsReadOnly = true;
            if (def.PartType.HasValue)
            {
                AddParameter("Part Type", BuiltInParameter.FAMILY_CONTENT_PART_TYPE, StorageType.Integer, ParameterType.Integer, BuiltInParameterGroup.PG_IDENTITY_DATA, (int)def.PartType.Value).IsReadOnly = true;
            }
        }

        public Category FamilyCategory { get { return m_category; } }

        public IEnumerable Symbols { get { return new List<FamilySymbol>(m_symbols); } }
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Document document, Family family, string name)
            : base(document)
        {
            Family = family;
            m_name = name;
            m_category = family.Category;
        }

        public Family Family { get; private set; }
    }

    public class FamilyInstance : Element
    {
        internal Transform m_placement;
        private readonly FamilySymbol m_symbol;
        private readonly Level m_level;
        private readonly List<Connector> m_connectors = new List<Connector>();

        internal FamilyInstance(Document document, FamilySymbol symbol, Level level, Transform placement)
            : base(document)
        {
            m_symbol = symbol;
            m_level = level;
            m_placement = placement;
            m_typeId = symbol.Id;
            m_category = symbol.Category;
            FamilyDef def = symbol.Family.m_def;
            foreach (FamilyDef.ParameterDef parameter in def.Parameters)
            {
                // Every copied parameter is put in PG_GEOMETRY with no built-in id, whereas a
                // Revit family parameter keeps the group it was given in its family.
                AddParameter(parameter.Name, BuiltInParameter.INVALID, parameter.Storage, parameter.Type, BuiltInParameterGroup.PG_GEOMETRY, parameter.Value);
            }
            foreach (ConnectorDef connector in def.Connectors)
            {
                m_connectors.Add(new Connector(this, connector.Copy()));
            }
        }

        public override string Name { get { return m_symbol.Name; } }
        public FamilySymbol Symbol { get { return m_symbol; } }
        public Level Level { get { return m_level; } }
        public override Location Location { get { return new LocationPoint(this); } }
        public XYZ HandOrientation { get { return m_placement.BasisX.Normalize(); } }

        // Null for a family without connectors; a MechanicalFitting for a duct or pipe fitting
        // (a family with a part type); cable tray fittings keep their part type on the family only.
        public MEPModel MEPModel
        {
            get
            {
                if (m_connectors.Count == 0)
                {
                    return null;
                }
                FamilyDef def = m_symbol.Family.m_def;
                bool fitting = def.PartType.HasValue && m_connectors[0].Domain != Domain.DomainCableTrayConduit;
                return fitting ? new MechanicalFitting(this, def.PartType.Value) : new MEPModel(this);
            }
        }

        // Mirrors the instance through the plane of its hand and up directions.
        public bool flipFacing()
        {
            Transform flipped = Copy(m_placement);
            flipped.BasisY = -flipped.BasisY;
            SetPlacement(flipped);
            return true;
        }

        // One GeometryInstance: the family's box in the family's coordinates, placed by the
        // instance's transform.
        public override GeometryElement get_Geometry(Options options)
        {
            FamilyDef def = m_symbol.Family.m_def;
            GeometryElement symbolGeometry = new GeometryElement(new GeometryObject[] { Solid.CreateBox(Transform.Identity, def.BoxMin, def.BoxMax) });
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(Copy(m_placement), symbolGeometry) });
        }

        internal override bool GetBounds(out XYZ min, out XYZ max)
        {
            FamilyDef def = m_symbol.Family.m_def;
            return MEPCurve.BoxBounds(m_placement, def.BoxMin, def.BoxMax, out min, out max);
        }

        internal override IEnumerable<Connector> GetConnectors()
        {
            return m_connectors;
        }

        internal override Transform GetConnectorFrame(Connector connector)
        {
            return connector.m_def.Frame(m_placement);
        }

        // Moves this connector only, within the family's own coordinates.
        internal override void SetConnectorOrigin(Connector connector, XYZ origin)
        {
            ConnectorDef old = connector.m_def;
            ConnectorDef moved = old.Copy();
            moved.Origin = m_placement.Inverse.OfPoint(origin);
            m_document.Record(delegate { connector.m_def = old; });
            connector.m_def = moved;
        }

        internal override void ApplyTransform(Transform transform)
        {
            SetPlacement(transform.Multiply(m_placement));
        }

        internal void SetPlacement(Transform placement)
        {
            Transform old = m_placement;
            m_document.Record(delegate { m_placement = old; });
            m_placement = placement;
        }

        internal static Transform Copy(Transform transform)
        {
            return new Transform(transform);
        }
    }

    public class FamilyManager
    {
        private readonly Family m_family;

        internal FamilyManager(Family family)
        {
            m_family = family;
        }

        // The family's instance parameters, as the family file lists them.
        public FamilyParameterSet Parameters
        {
            get
            {
                FamilyParameterSet set = new FamilyParameterSet();
                foreach (FamilyDef.ParameterDef parameter in m_family.m_def.Parameters)
                {
                    set.m_items.Add(new FamilyParameter(new Definition(parameter.Name, parameter.Type, BuiltInParameterGroup.PG_GEOMETRY)));
                }
                return set;
            }
        }
    }

    public class FamilyParameterSet : IEnumerable
    {
        internal readonly List<FamilyParameter> m_items = new List<FamilyParameter>();

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class FamilyParameter
    {
        internal FamilyParameter(Definition definition)
        {
            Definition = definition;
        }

        public Definition Definition { get; private set; }
    }
}
