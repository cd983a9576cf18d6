// Stand-in for the host program's API (elements, ids, parameters, locations, levels, types),
// written so that the add-in can run without the host. Every change an element undergoes goes
// through Document.Record, so that a transaction can roll it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        private readonly int m_value;

        public ElementId(int id)
        {
            m_value = id;
        }

        public static ElementId InvalidElementId { get { return new ElementId(-1); } }

        public int IntegerValue { get { return m_value; } }

        public static bool operator ==(ElementId a, ElementId b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            return a.m_value == b.m_value;
        }

        public static bool operator !=(ElementId a, ElementId b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            ElementId other = obj as ElementId;
            return !ReferenceEquals(other, null) && other.m_value == m_value;
        }

        public override int GetHashCode()
        {
            return m_value;
        }

        public override string ToString()
        {
            return m_value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class Category
    {
        internal Category(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Element
    {
        internal Document m_document;
        internal ElementId m_id = ElementId.InvalidElementId;
        internal string m_uniqueId = Guid.NewGuid().ToString();
        internal string m_name = "";
        internal Category m_category;
        internal ElementId m_typeId = ElementId.InvalidElementId;
        internal readonly List<Parameter> m_parameters = new List<Parameter>();

        internal Element(Document document)
        {
            m_document = document;
        }

        public ElementId Id { get { return m_id; } }
        /// <summary>
        /// A bare GUID here, whereas the host's UniqueId joins a GUID with the element id in
        /// hexadecimal, so code that reads the element id out of this string finds none in this
        /// stub.
        /// </summary>
        public string UniqueId { get { return m_uniqueId; } }
        public virtual string Name { get { return m_name; } }
        public Category Category { get { return m_category; } }
        public Document Document { get { return m_document; } }
        public virtual Location Location { get { return null; } }

        public ParameterSet Parameters
        {
            get
            {
                ParameterSet set = new ParameterSet();
                foreach (Parameter parameter in m_parameters)
                {
                    set.Insert(parameter);
                }
                return set;
            }
        }

        public Parameter get_Parameter(string name)
        {
            foreach (Parameter parameter in m_parameters)
            {
                if (parameter.Definition.Name == name)
                {
                    return parameter;
                }
            }
            return null;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            foreach (Parameter parameter in m_parameters)
            {
                if (parameter.m_builtIn == parameterId && parameterId != BuiltInParameter.INVALID)
                {
                    return parameter;
                }
            }
            return null;
        }

        public ElementId GetTypeId()
        {
            return m_typeId;
        }

        public virtual GeometryElement get_Geometry(Options options)
        {
            return null;
        }

        internal Parameter AddParameter(string name, BuiltInParameter builtIn, StorageType storage, ParameterType type, BuiltInParameterGroup group, object value)
        {
            Parameter parameter = new Parameter(this, new Definition(name, type, group), builtIn, storage, value);
            m_parameters.Add(parameter);
            return parameter;
        }

        internal double GetDouble(string name, double fallback)
        {
            Parameter parameter = get_Parameter(name);
            return parameter == null ? fallback : parameter.AsDouble();
        }

        // Moves or turns the element by a rigid transform (ElementTransformUtils, Location.Rotate).
        internal virtual void ApplyTransform(Transform transform)
        {
        }

        // The axis-aligned box the bounding-box filters test; false when the element has none.
        internal virtual bool GetBounds(out XYZ min, out XYZ max)
        {
            min = null;
            max = null;
            return false;
        }

        internal virtual IEnumerable<Connector> GetConnectors()
        {
            return new Connector[0];
        }

        // The connector's frame in model coordinates: Origin, BasisZ out of the element, BasisX
        // the width axis, BasisY = BasisZ x BasisX. A new object on every call.
        internal virtual Transform GetConnectorFrame(Connector connector)
        {
            throw new InvalidOperationException("The element has no connectors.");
        }

        internal virtual void SetConnectorOrigin(Connector connector, XYZ origin)
        {
            throw new InvalidOperationException("The element has no connectors.");
        }

        internal static Transform MakeFrame(XYZ origin, XYZ basisZ, XYZ basisX)
        {
            Transform frame = Transform.Identity;
            XYZ z = basisZ.Normalize();
            XYZ x = (basisX - z * basisX.DotProduct(z)).Normalize();
            if (x.IsZeroLength())
            {
                x = DefaultWidthAxis(z);
            }
            frame.Origin = origin;
            frame.BasisZ = z;
            frame.BasisX = x;
            frame.BasisY = z.CrossProduct(x);
            return frame;
        }

        // Horizontal and perpendicular to the direction; global X for a vertical direction.
        internal static XYZ DefaultWidthAxis(XYZ direction)
        {
            XYZ x = XYZ.BasisZ.CrossProduct(direction.Normalize());
            return x.GetLength() < 1e-9 ? XYZ.BasisX : x.Normalize();
        }
    }

    public class ElementType : Element
    {
        internal ElementType(Document document)
            : base(document)
        {
        }
    }

    public class Level : Element
    {
        internal Level(Document document, string name)
            : base(document)
        {
            m_name = name;
            m_category = new Category("Levels");
        }
    }

    public class HostObject : Element
    {
        internal HostObject(Document document)
            : base(document)
        {
        }
    }

    public class Definition
    {
        internal Definition(string name, ParameterType parameterType, BuiltInParameterGroup group)
        {
            Name = name;
            ParameterType = parameterType;
            ParameterGroup = group;
        }

        public string Name { get; private set; }
        public ParameterType ParameterType { get; private set; }
        public BuiltInParameterGroup ParameterGroup { get; private set; }
    }

    public class Parameter
    {
        private readonly Element m_element;
        private object m_value;
        internal readonly BuiltInParameter m_builtIn;

        internal Parameter(Element element, Definition definition, BuiltInParameter builtIn, StorageType storage, object value)
        {
            m_element = element;
            Definition = definition;
            m_builtIn = builtIn;
            StorageType = storage;
            m_value = value;
        }

        public Definition Definition { get; private set; }
        public StorageType StorageType { get; private set; }
        public bool IsReadOnly { get; internal set; }

        public double AsDouble()
        {
            return m_value is double ? (double)m_value : (m_value is int ? (int)m_value : 0.0);
        }

        public int AsInteger()
        {
            return m_value is int ? (int)m_value : 0;
        }

        public string AsString()
        {
            return m_value as string;
        }

        public ElementId AsElementId()
        {
            return m_value as ElementId ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// The host formats the value in the document's display units; this stub writes doubles and
        /// integers as raw invariant numbers, an element id as the name of its element, and a
        /// string unchanged.
        /// </summary>
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    return AsDouble().ToString(CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    Element element = m_element.Document == null ? null : m_element.Document.GetElement(AsElementId());
                    return element == null ? "" : element.Name;
            }
            return AsString();
        }

        public bool Set(double value)
        {
            if (IsReadOnly || StorageType != StorageType.Double)
            {
                return false;
            }
            Store(value);
            return true;
        }

        public bool Set(int value)
        {
            if (IsReadOnly || (StorageType != StorageType.Integer && StorageType != StorageType.Double))
            {
                return false;
            }
            Store(StorageType == StorageType.Double ? (object)(double)value : value);
            return true;
        }

        public bool Set(ElementId value)
        {
            if (IsReadOnly || StorageType != StorageType.ElementId)
            {
                return false;
            }
            Store(value);
            return true;
        }

        // Writes without the read-only check; the stand-in uses it for sizes it derives itself.
        internal void Store(object value)
        {
            object old = m_value;
            if (m_element.Document != null)
            {
                m_element.Document.Record(delegate { m_value = old; });
            }
            m_value = value;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> m_items = new List<Parameter>();

        public bool IsEmpty { get { return m_items.Count == 0; } }

        public bool Insert(Parameter parameter)
        {
            m_items.Add(parameter);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> m_items = new List<Element>();

        public bool IsEmpty { get { return m_items.Count == 0; } }
        public int Size { get { return m_items.Count; } }

        public bool Insert(Element element)
        {
            if (Contains(element))
            {
                return false;
            }
            m_items.Add(element);
            return true;
        }

        public void Clear()
        {
            m_items.Clear();
        }

        public bool Contains(Element element)
        {
            return element != null && m_items.Exists(e => e.Id == element.Id);
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class Location
    {
        internal readonly Element m_owner;

        internal Location(Element owner)
        {
            m_owner = owner;
        }

        public bool Rotate(Line axis, double angle)
        {
            m_owner.ApplyTransform(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(FamilyInstance owner)
            : base(owner)
        {
        }

        public XYZ Point { get { return ((FamilyInstance)m_owner).m_placement.Origin; } }
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(MEPCurve owner)
            : base(owner)
        {
        }

        public Curve Curve
        {
            get
            {
                MEPCurve curve = (MEPCurve)m_owner;
                return Line.get_Bound(curve.m_points[0], curve.m_points[curve.m_points.Count - 1]);
            }
        }
    }

    // Nothing in the stand-in finds references; the add-in's code only names these members.
    public class Reference
    {
        /// <summary>
        /// Neither property has a setter and nothing assigns them, so in this stub they are always
        /// null and the enum's default 0, unlike the host, where they name the referenced element
        /// and the kind of geometry it points to.
        /// </summary>
        public ElementId ElementId { get; }
        public ElementReferenceType ElementReferenceType { get; }
    }

    // A reference found along a ray, with its distance from the ray's origin.
    public class ReferenceWithContext
    {
        /// <summary>
        /// Nothing sets this field or Proximity, so GetReference always gives null and Proximity 0
        /// here; in the host they give the reference a ray hit and its distance from the ray's
        /// origin.
        /// </summary>
        private readonly Reference m_reference;

        public double Proximity { get; }

        public Reference GetReference()
        {
            return m_reference;
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Element element = Find(document, elementToMove);
            element.ApplyTransform(Transform.CreateTranslation(translation));
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            Element element = Find(document, elementToRotate);
            element.ApplyTransform(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        private static Element Find(Document document, ElementId id)
        {
            Element element = document.GetElement(id);
            if (element == null)
            {
                throw new ArgumentException("The element is not in the document.");
            }
            return element;
        }
    }
}
