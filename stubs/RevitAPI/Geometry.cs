// Stand-in for the host program's API (geometry: XYZ, Transform, curves, solids, meshes),
// written so that the add-in can run without the host.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Supplies immutable XYZ vectors and Transforms built from three basis vectors and an origin.
    /// Transforms map points and vectors, and Multiply composes them so that the right one applies
    /// first. Inverse works through the adjugate, and rotations use Rodrigues' formula.
    /// Solid.CreateBox builds the placed boxes that family instances return, each face a
    /// two-triangle Mesh. Lines, faces, meshes and edges hand back what they were built with.
    /// </summary>
    public class XYZ
    {
        private readonly double x, y, z;

        public XYZ(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static XYZ Zero { get { return new XYZ(0, 0, 0); } }
        public static XYZ BasisX { get { return new XYZ(1, 0, 0); } }
        public static XYZ BasisY { get { return new XYZ(0, 1, 0); } }
        public static XYZ BasisZ { get { return new XYZ(0, 0, 1); } }

        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }

        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                }
                throw new ArgumentOutOfRangeException("index");
            }
        }

        public static XYZ operator +(XYZ a, XYZ b) { return a.Add(b); }
        public static XYZ operator -(XYZ a, XYZ b) { return a.Subtract(b); }
        public static XYZ operator -(XYZ a) { return a.Negate(); }
        public static XYZ operator *(XYZ a, double d) { return a.Multiply(d); }
        public static XYZ operator *(double d, XYZ a) { return a.Multiply(d); }
        public static XYZ operator /(XYZ a, double d) { return a.Divide(d); }

        public XYZ Add(XYZ b) { return new XYZ(x + b.x, y + b.y, z + b.z); }
        public XYZ Subtract(XYZ b) { return new XYZ(x - b.x, y - b.y, z - b.z); }
        public XYZ Multiply(double d) { return new XYZ(x * d, y * d, z * d); }
        public XYZ Divide(double d) { return new XYZ(x / d, y / d, z / d); }
        public XYZ Negate() { return new XYZ(-x, -y, -z); }

        public double GetLength()
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        public XYZ Normalize()
        {
            double len = GetLength();
            if (len == 0)
            {
                return Zero;
            }
            return Divide(len);
        }

        public double DistanceTo(XYZ b)
        {
            return Subtract(b).GetLength();
        }

        public double DotProduct(XYZ b)
        {
            return x * b.x + y * b.y + z * b.z;
        }

        public XYZ CrossProduct(XYZ b)
        {
            return new XYZ(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);
        }

        public double AngleTo(XYZ b)
        {
            double cos = Normalize().DotProduct(b.Normalize());
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));
        }

        public bool IsAlmostEqualTo(XYZ b)
        {
            return IsAlmostEqualTo(b, 1e-9);
        }

        public bool IsAlmostEqualTo(XYZ b, double tolerance)
        {
            return Math.Abs(x - b.x) <= tolerance && Math.Abs(y - b.y) <= tolerance && Math.Abs(z - b.z) <= tolerance;
        }

        public bool IsUnitLength()
        {
            return Math.Abs(GetLength() - 1.0) <= 1e-9;
        }

        public bool IsZeroLength()
        {
            return GetLength() <= 1e-9;
        }

        public override string ToString()
        {
            return "(" + x.ToString(CultureInfo.InvariantCulture) + ", " + y.ToString(CultureInfo.InvariantCulture) + ", " + z.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    public class UV
    {
        /// <summary>
        /// Both arguments are dropped and the stub has no U or V members, unlike Revit's UV, which
        /// keeps its two coordinates.
        /// </summary>
        public UV(double u, double v)
        {
        }
    }

    public class Transform
    {
        internal Transform()
        {
            BasisX = XYZ.BasisX;
            BasisY = XYZ.BasisY;
            BasisZ = XYZ.BasisZ;
            Origin = XYZ.Zero;
        }

        internal Transform(Transform source)
        {
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
            Origin = source.Origin;
        }

        public static Transform Identity { get { return new Transform(); } }

        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ Origin { get; set; }

        public XYZ OfVector(XYZ v)
        {
            return BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        }

        public XYZ OfPoint(XYZ p)
        {
            return Origin + OfVector(p);
        }

        public Transform Multiply(Transform right)
        {
            Transform t = new Transform();
            t.BasisX = OfVector(right.BasisX);
            t.BasisY = OfVector(right.BasisY);
            t.BasisZ = OfVector(right.BasisZ);
            t.Origin = OfPoint(right.Origin);
            return t;
        }

        public Transform ScaleBasisAndOrigin(double scale)
        {
            Transform t = new Transform();
            t.BasisX = BasisX * scale;
            t.BasisY = BasisY * scale;
            t.BasisZ = BasisZ * scale;
            t.Origin = Origin * scale;
            return t;
        }

        public Transform Inverse
        {
            get
            {
                // Inverse of the 3x3 basis matrix (columns BasisX, BasisY, BasisZ) by its adjugate:
                // the rows of the inverse are the cross products of the columns over the determinant.
                XYZ r0 = BasisY.CrossProduct(BasisZ);
                XYZ r1 = BasisZ.CrossProduct(BasisX);
                XYZ r2 = BasisX.CrossProduct(BasisY);
                double det = BasisX.DotProduct(r0);
                if (det == 0)
                {
                    throw new InvalidOperationException("The transform is not invertible.");
                }
                r0 = r0 / det;
                r1 = r1 / det;
                r2 = r2 / det;
                Transform t = new Transform();
                t.BasisX = new XYZ(r0.X, r1.X, r2.X);
                t.BasisY = new XYZ(r0.Y, r1.Y, r2.Y);
                t.BasisZ = new XYZ(r0.Z, r1.Z, r2.Z);
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }

        public static Transform CreateTranslation(XYZ vector)
        {
            Transform t = new Transform();
            t.Origin = vector;
            return t;
        }

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            Transform t = new Transform();
            t.BasisX = Rotate(XYZ.BasisX, k, cos, sin);
            t.BasisY = Rotate(XYZ.BasisY, k, cos, sin);
            t.BasisZ = Rotate(XYZ.BasisZ, k, cos, sin);
            t.Origin = point - t.OfVector(point);
            return t;
        }

        private static XYZ Rotate(XYZ v, XYZ k, double cos, double sin)
        {
            // Rodrigues' rotation formula, counter-clockwise about k.
            return v * cos + k.CrossProduct(v) * sin + k * (k.DotProduct(v) * (1 - cos));
        }
    }

    public abstract class Curve
    {
        public abstract XYZ get_EndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ origin;
        private readonly XYZ direction;
        private readonly XYZ end;

        private Line(XYZ origin, XYZ direction, XYZ end)
        {
            this.origin = origin;
            this.direction = direction;
            this.end = end;
        }

        public static Line get_Unbound(XYZ origin, XYZ direction)
        {
            return new Line(origin, direction.Normalize(), null);
        }

        public static Line get_Bound(XYZ endpoint1, XYZ endpoint2)
        {
            // Equal end points give a zero Direction here, because Normalize returns Zero for a
            // zero vector; Revit refuses a bound line shorter than its short-curve tolerance.
            return new Line(endpoint1, (endpoint2 - endpoint1).Normalize(), endpoint2);
        }

        public XYZ Origin { get { return origin; } }
        public XYZ Direction { get { return direction; } }

        public override XYZ get_EndPoint(int index)
        {
            if (end == null)
            {
                throw new InvalidOperationException("An unbound line has no end points.");
            }
            switch (index)
            {
                case 0: return origin;
                case 1: return end;
            }
            throw new ArgumentOutOfRangeException("index");
        }
    }

    public class Outline
    {
        /// <summary>
        /// No constructor sets these, so both points stay null, unlike Revit's Outline, which is
        /// built from a minimum and a maximum point.
        /// </summary>
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    public enum ViewDetailLevel
    {
        Fine
    }

    public class Options
    {
        // The stand-in's geometry has one level of detail, so the setting is not kept.
        public ViewDetailLevel DetailLevel { set { } }
    }

    public abstract class GeometryObject
    {
    }

    public class GeometryElement
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = new List<GeometryObject>(objects);
        }

        public IEnumerable<GeometryObject> Objects { get { return objects.AsReadOnly(); } }
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly Transform transform;
        private readonly GeometryElement symbolGeometry;

        internal GeometryInstance(Transform transform, GeometryElement symbolGeometry)
        {
            this.transform = new Transform(transform);
            this.symbolGeometry = symbolGeometry;
        }

        /// <summary>
        /// A copy on each call: callers change the one they get.
        /// </summary>
        public Transform Transform { get { return new Transform(transform); } }

        public GeometryElement SymbolGeometry { get { return symbolGeometry; } }
    }

    public class Solid : GeometryObject
    {
        private readonly List<Face> faces;
        private readonly List<Edge> edges;

        internal Solid(IEnumerable<Face> faces, IEnumerable<Edge> edges)
        {
            this.faces = new List<Face>(faces);
            this.edges = new List<Edge>(edges);
        }

        public IEnumerable<Face> Faces { get { return faces.AsReadOnly(); } }
        public IEnumerable<Edge> Edges { get { return edges.AsReadOnly(); } }

        /// <summary>
        /// The box min..max, given in the frame's own coordinates, placed by the frame: six planar
        /// faces of two triangles each, wound counter-clockwise seen from outside, and twelve edges.
        /// </summary>
        internal static Solid CreateBox(Transform frame, XYZ min, XYZ max)
        {
            XYZ[] axes = { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ };
            List<Face> faces = new List<Face>();
            List<Edge> edges = new List<Edge>();
            for (int a = 0; a < 3; a++)
            {
                int u = (a + 1) % 3;
                int v = (a + 2) % 3;
                for (int side = 0; side < 2; side++)
                {
                    // (u, v) steps around the face; axis u x axis v = axis a, so this order is
                    // counter-clockwise about +a, and reversed for the face on the min side.
                    int[,] steps = side == 1 ? new int[,] { { 0, 0 }, { 1, 0 }, { 1, 1 }, { 0, 1 } }
                                             : new int[,] { { 0, 0 }, { 0, 1 }, { 1, 1 }, { 1, 0 } };
                    List<XYZ> vertices = new List<XYZ>();
                    for (int i = 0; i < 4; i++)
                    {
                        int[] corner = new int[3];
                        corner[a] = side;
                        corner[u] = steps[i, 0];
                        corner[v] = steps[i, 1];
                        vertices.Add(frame.OfPoint(Corner(min, max, corner)));
                    }
                    Mesh mesh = new Mesh(vertices, new int[][] { new int[] { 0, 1, 2 }, new int[] { 0, 2, 3 } });
                    XYZ normal = frame.OfVector(side == 1 ? axes[a] : -axes[a]).Normalize();
                    faces.Add(new PlanarFace(mesh, normal, vertices[0]));
                }
                for (int j = 0; j < 2; j++)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        int[] c0 = new int[3];
                        c0[u] = j;
                        c0[v] = k;
                        int[] c1 = (int[])c0.Clone();
                        c1[a] = 1;
                        edges.Add(new Edge(new XYZ[] { frame.OfPoint(Corner(min, max, c0)), frame.OfPoint(Corner(min, max, c1)) }));
                    }
                }
            }
            return new Solid(faces, edges);
        }

        private static XYZ Corner(XYZ min, XYZ max, int[] corner)
        {
            return new XYZ(corner[0] == 0 ? min.X : max.X, corner[1] == 0 ? min.Y : max.Y, corner[2] == 0 ? min.Z : max.Z);
        }
    }

    public abstract class Face
    {
        private readonly Mesh mesh;

        internal Face(Mesh mesh = null)
        {
            this.mesh = mesh;
        }

        public Mesh Triangulate()
        {
            return mesh;
        }
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(Mesh mesh, XYZ normal, XYZ origin)
            : base(mesh)
        {
            Normal = normal;
            Origin = origin;
        }

        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
    }

    // Nothing in the stand-in makes curved faces; the add-in's code only names these members.
    public class CylindricalFace : Face
    {
        private readonly XYZ radius0;
        private readonly XYZ radius1;

        public XYZ Origin { get; }
        public XYZ Axis { get; }

        public XYZ get_Radius(int index)
        {
            switch (index)
            {
                case 0: return radius0;
                case 1: return radius1;
            }
            throw new ArgumentOutOfRangeException("index");
        }
    }

    public class Mesh
    {
        private readonly List<XYZ> vertices;
        private readonly List<int[]> triangles;

        internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<int[]> triangles)
        {
            this.vertices = new List<XYZ>(vertices);
            this.triangles = new List<int[]>(triangles);
        }

        public int NumTriangles { get { return triangles.Count; } }

        public IList<XYZ> Vertices { get { return vertices.AsReadOnly(); } }

        public MeshTriangle get_Triangle(int index)
        {
            return new MeshTriangle(this, triangles[index]);
        }
    }

    public class MeshTriangle
    {
        private readonly Mesh mesh;
        private readonly int[] indices;

        internal MeshTriangle(Mesh mesh, int[] indices)
        {
            this.mesh = mesh;
            this.indices = indices;
        }

        public uint get_Index(int index)
        {
            return (uint)indices[index];
        }

        public XYZ get_Vertex(int index)
        {
            return mesh.Vertices[indices[index]];
        }
    }

    public class Edge
    {
        private readonly List<XYZ> points;

        internal Edge(IEnumerable<XYZ> points)
        {
            this.points = new List<XYZ>(points);
        }

        public IList<XYZ> Tessellate()
        {
            return new List<XYZ>(points);
        }
    }
}
