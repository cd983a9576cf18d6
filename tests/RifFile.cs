/*
 * Builds a sample RIF document in memory and writes it out when disposed, for use by the import
 * tests. The constructor creates the root and the single object list. AddObject appends objects to
 * that list, and the other Add methods attach connectors, points, lining and dimensions under an
 * object or connector handle returned by AddObject or AddConnector. Connector and dimension
 * containers are made lazily, one per object, and remembered in two dictionaries keyed by that
 * handle. Sample holds the positions and names WriteSample uses, plus the types the import should
 * map them to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using bXMLManaged;

namespace RVTFabExchange.Tests
{
    /// <summary>
    /// Writes a RIF file through bXMLWrapper with the RIF tag table, in the layout the import
    /// reads: a list of objects, each with a GUID, name, service, matrix, level, connectors,
    /// insulation and dimensions. Lengths are written in the file's units.
    /// </summary>
    internal class RifFile : IDisposable
    {
        /// <summary>
        /// Every IntPtr this class hands out or stores is an element handle returned by this
        /// writer.
        /// </summary>
        private readonly bXMLWrapper writer;
        /// <summary>
        /// Parent of every object element, created once in the constructor.
        /// </summary>
        private readonly IntPtr objects;
        /// <summary>
        /// Maps an object element to its connector container, so all connectors of one object share
        /// one container instead of each call adding a new one.
        /// </summary>
        private readonly Dictionary<IntPtr, IntPtr> connectorLists = new Dictionary<IntPtr, IntPtr>();
        /// <summary>
        /// Same scheme as connectorLists, for dimension containers.
        /// </summary>
        private readonly Dictionary<IntPtr, IntPtr> dimensionLists = new Dictionary<IntPtr, IntPtr>();

        public RifFile(string fileName)
        {
            writer = new bXMLWrapper(fileName, (int)XmlTags.NO_OF_TAGS);
            // InitTagArray runs before the first AddChildElement, so every element is created with
            // the RIF tag table in place.
            bXmlUtils.InitTagArray(writer);
            IntPtr root = writer.AddRootElement((int)XmlTags.SLX_DOC);
            objects = writer.AddChildElement(root, (int)XMLTokenIndex.Byte_XILoaderObjectList);
        }

        /// <summary>
        /// Adds an object placed by a matrix with the given axes and origin.
        /// </summary>
        public IntPtr AddObject(string guid, string name, string service, string level, XYZ origin, XYZ basisX, XYZ basisY)
        {
            IntPtr obj = writer.AddChildElement(objects, (int)XmlTags.SLX_OBJECT);
            writer.SetTextAttribute(obj, (int)XMLAttributeIndex.Byte_XILoaderGuid, guid);
            SetText(obj, XMLTokenIndex.Byte_XILoaderName, name);
            // The service name sits one level deeper, in a name element inside the data link
            // element, unlike the object name and level, which are direct text children.
            IntPtr dataLink = writer.AddChildElement(obj, (int)XMLTokenIndex.Byte_XILoaderDataLink);
            writer.SetText(writer.AddChildElement(dataLink, (int)XmlTags.SLX_NAME), service);
            SetText(obj, XMLTokenIndex.Byte_LevelLink, level);
            // Z is derived rather than passed, so it follows the right-hand rule from the two
            // given axes; for duct D1, X=(0,1,0) and Y=(-1,0,0) give Z=(0,0,1).
            XYZ basisZ = basisX.CrossProduct(basisY);
            // Sixteen reals, row by row: the three axes each padded with 0, then the origin with
            // 1, i.e. a 4x4 matrix with the translation in the last row.
            SetReals(obj, XMLTokenIndex.Byte_XILoaderMatrix,
                basisX.X, basisX.Y, basisX.Z, 0,
                basisY.X, basisY.Y, basisY.Z, 0,
                basisZ.X, basisZ.Y, basisZ.Z, 0,
                origin.X, origin.Y, origin.Z, 1);
            return obj;
        }

        /// <summary>
        /// Adds a connector; connectionGuid, when given, names the part it is joined to and
        /// connectionIndex that part's connector.
        /// </summary>
        public IntPtr AddConnector(IntPtr obj, int index, string shape, double width, double height, XYZ origin, XYZ outDir, XYZ widthDir, string connectionGuid = null, int connectionIndex = 0)
        {
            IntPtr list;
            // The first connector of an object creates its container and later ones reuse it;
            // indices are not checked, so a repeated index yields two connector elements.
            if (!connectorLists.TryGetValue(obj, out list))
            {
                list = writer.AddChildElement(obj, (int)XMLTokenIndex.Byte_XILoaderConnector);
                connectorLists.Add(obj, list);
            }
            IntPtr connector = writer.AddChildElement(list, (int)XmlTags.SLX_CONNECTOR);
            // The index is stored as attribute text, e.g. 1 becomes "1", and another part's
            // connection refers to it through connectionIndex, as when D1's connector 1 and E1's
            // connector 0 name each other in WriteSample.
            writer.SetTextAttribute(connector, (int)XMLAttributeIndex.Byte_XILoaderConnectorIndex, index.ToString());
            SetReals(connector, XMLTokenIndex.ByteOrigin, origin.X, origin.Y, origin.Z);
            SetReals(connector, XMLTokenIndex.Byte_XILoaderOutDir, outDir.X, outDir.Y, outDir.Z);
            SetReals(connector, XMLTokenIndex.Byte_XILoaderWidDir, widthDir.X, widthDir.Y, widthDir.Z);
            writer.SetReal(writer.AddChildElement(connector, (int)XMLTokenIndex.Byte_XILoaderWidth), width);
            writer.SetReal(writer.AddChildElement(connector, (int)XMLTokenIndex.Byte_XILoaderHeight), height);
            SetText(connector, XMLTokenIndex.Byte_XILoaderProfile, shape);
            // A null connectionGuid leaves the connector open and connectionIndex is then ignored,
            // as for D2's far end and both pipe ends.
            if (connectionGuid != null)
            {
                IntPtr connection = writer.AddChildElement(connector, (int)XMLTokenIndex.Byte_XILoaderConnection);
                writer.SetTextAttribute(connection, (int)XMLAttributeIndex.Byte_XILoaderGuid, connectionGuid);
                writer.SetTextAttribute(connection, (int)XMLAttributeIndex.Byte_XILoaderConnectorIndex, connectionIndex.ToString());
            }
            return connector;
        }

        /// <summary>
        /// Gives a tap's connector on its run the point on the run's axis (its porigin).
        /// </summary>
        public void AddPOrigin(IntPtr connector, XYZ point)
        {
            SetReals(connector, XMLTokenIndex.Byte_XILoaderpOrigin, point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Names the system of a connector.
        /// </summary>
        public void AddSystem(IntPtr connector, string system)
        {
            // The system name reuses the data link tag, but here as direct text under the
            // connector, not wrapped in a name element as an object's service is.
            SetText(connector, XMLTokenIndex.Byte_XILoaderDataLink, system);
        }

        /// <summary>
        /// Adds the spline points of a flexible run.
        /// </summary>
        public void AddPoints(IntPtr obj, params XYZ[] points)
        {
            // Each call adds a new point list with no dictionary to merge them, so two calls on
            // one object produce two lists, and a call with no points still leaves an empty list
            // element.
            IntPtr list = writer.AddChildElement(obj, (int)XMLTokenIndex.Byte_XILoaderPoint);
            // Each point becomes its own child holding three reals; SLX_XYZ is cast to
            // XMLTokenIndex only to fit SetReals' parameter type.
            foreach (XYZ point in points)
                SetReals(list, (XMLTokenIndex)XmlTags.SLX_XYZ, point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Adds the insulation ("Outside") or lining of an object.
        /// </summary>
        public void AddInsulation(IntPtr obj, string type, double thickness)
        {
            // Each call adds a new lining element, so insulation and lining on one object appear
            // as separate assemblies told apart only by their type text.
            IntPtr lining = writer.AddChildElement(obj, (int)XMLTokenIndex.Byte_XILoaderLiningAssembly);
            SetText(lining, XMLTokenIndex.Byte_XILoaderNameEx, type);
            // The thickness is the only parameter written, in file units (1 inch in the sample).
            writer.SetReal(writer.AddChildElement(lining, (int)XMLTokenIndex.Byte_XILoaderParameter), thickness);
        }

        /// <summary>
        /// Writes one named property: the name goes in an attribute and the value on the property
        /// element itself, so Width 12 becomes a property with attribute "Width" and value 12.
        /// </summary>
        public void AddDimension(IntPtr obj, string name, double value)
        {
            IntPtr list;
            if (!dimensionLists.TryGetValue(obj, out list))
            {
                list = writer.AddChildElement(obj, (int)XMLTokenIndex.Byte_XILoaderDimension);
                dimensionLists.Add(obj, list);
            }
            IntPtr dimension = writer.AddChildElement(list, (int)XmlTags.SLX_PROPERTY);
            writer.SetTextAttribute(dimension, (int)XMLAttributeIndex.Byte_XILoaderDimensionIndex, name);
            writer.SetReal(dimension, value);
        }

        public void Dispose()
        {
            // Writing happens here, so nothing reaches the file until the RifFile is disposed; the
            // write has to come before the wrapper is disposed, and the object is done once this
            // returns.
            writer.bXMLFile_WriteBinary();
            writer.Dispose();
        }

        /// <summary>
        /// Shorthand for a child element holding only text.
        /// </summary>
        private void SetText(IntPtr parent, XMLTokenIndex tag, string text)
        {
            writer.SetText(writer.AddChildElement(parent, (int)tag), text);
        }

        /// <summary>
        /// Adds a child element holding all the given reals as one array.
        /// </summary>
        private unsafe void SetReals(IntPtr parent, XMLTokenIndex tag, params double[] values)
        {
            IntPtr element = writer.AddChildElement(parent, (int)tag);
            // fixed pins the params array so the garbage collector cannot move it while the native
            // call reads it; for an empty array the pointer is null and the count 0.
            fixed (double* data = values)
            {
                writer.SetRealArray(element, data, values.Length);
            }
        }

        /// <summary>
        /// The sample in inches: two 12x8 rectangular ducts meeting at a 90° elbow, the first
        /// insulated and the second lined, a 2" round pipe and an air terminal turned a quarter
        /// about Z.
        /// </summary>
        public static void WriteSample(string fileName)
        {
            // Unit axes used to spell directions; negating one flips it, e.g. -y is the outward
            // direction at D1's start.
            XYZ x = new XYZ(1, 0, 0);
            XYZ y = new XYZ(0, 1, 0);
            XYZ z = new XYZ(0, 0, 1);
            using (RifFile rif = new RifFile(fileName))
            {
                // D1 runs along +Y from (0,0,120) to ElbowEnd0 (0,60,120), which matches its
                // Length of 60; each connector's out direction points away from the duct.
                IntPtr duct1 = rif.AddObject("D1", Sample.Duct, "Supply Air", "Level 1", Sample.Duct1Start, y, -x);
                rif.AddConnector(duct1, 0, "Rectangular", 12, 8, Sample.Duct1Start, -y, x);
                // Connections are written from both sides: D1 connector 1 names E1 connector 0,
                // and E1 connector 0 names D1 connector 1 below.
                rif.AddConnector(duct1, 1, "Rectangular", 12, 8, Sample.ElbowEnd0, y, x, "E1", 0);
                rif.AddInsulation(duct1, "Outside", 1);
                rif.AddDimension(duct1, "Width", 12);
                rif.AddDimension(duct1, "Depth", 8);
                rif.AddDimension(duct1, "Length", 60);

                // The elbow origin (0,72,120) is the corner of its two ends: ElbowEnd0 lies 12
                // back along Y and ElbowEnd1 12 along X. Its axes X=(0,1,0) and Y=(1,0,0) give a
                // derived Z of (0,0,-1).
                IntPtr elbow = rif.AddObject("E1", Sample.Elbow, "Supply Air", "Level 1", Sample.ElbowOrigin, y, x);
                rif.AddConnector(elbow, 0, "Rectangular", 12, 8, Sample.ElbowEnd0, -y, x, "D1", 1);
                rif.AddConnector(elbow, 1, "Rectangular", 12, 8, Sample.ElbowEnd1, x, y, "D2", 0);
                rif.AddDimension(elbow, "Width", 12);
                rif.AddDimension(elbow, "Depth", 8);

                // D2 runs along +X from (12,72,120) to (72,72,120), 60 long; only its start is
                // connected.
                IntPtr duct2 = rif.AddObject("D2", Sample.Duct, "Supply Air", "Level 1", Sample.ElbowEnd1, x, y);
                rif.AddConnector(duct2, 0, "Rectangular", 12, 8, Sample.ElbowEnd1, -x, y, "E1", 1);
                rif.AddConnector(duct2, 1, "Rectangular", 12, 8, Sample.Duct2End, x, y);
                // "Inside" marks the lining, against "Outside" on D1.
                rif.AddInsulation(duct2, "Inside", 1);
                rif.AddDimension(duct2, "Width", 12);
                rif.AddDimension(duct2, "Depth", 8);
                rif.AddDimension(duct2, "Length", 60);

                // The pipe is on its own system at Z 96, below the ducts, from (0,48,96) to
                // (48,48,96), so its Length is 48; neither end is connected.
                IntPtr pipe = rif.AddObject("P1", Sample.Pipe, "Domestic Cold Water", "Level 1", Sample.PipeStart, x, y);
                rif.AddConnector(pipe, 0, "Round", 2, 2, Sample.PipeStart, -x, y);
                rif.AddConnector(pipe, 1, "Round", 2, 2, Sample.PipeEnd, x, y);
                rif.AddDimension(pipe, "Diameter", 2);
                rif.AddDimension(pipe, "Length", 48);

                // The terminal's X axis is Y, which is the quarter turn about Z; its single
                // connector sits 3 above the origin, points up (+Z) and has no connection.
                IntPtr terminal = rif.AddObject("T1", Sample.Terminal, "Supply Air", "Level 1", Sample.TerminalOrigin, y, -x);
                rif.AddConnector(terminal, 0, "Rectangular", 12, 12, Sample.TerminalConnector, z, y);
                rif.AddDimension(terminal, "Neck Width", 12);
                rif.AddDimension(terminal, "Neck Depth", 12);
            }
        }
    }

    /// <summary>
    /// Names and positions of the sample file (inches).
    /// </summary>
    internal static class Sample
    {
        public const string Duct = "Rectangular Duct";
        public const string Elbow = "Rectangular Elbow";
        public const string Pipe = "Pipe";
        public const string Terminal = "Supply Diffuser";
        /// <summary>
        /// All coordinates are in inches like the lengths in WriteSample; the ducts run at Z 120,
        /// the terminal at 108 and the pipe at 96.
        /// </summary>
        public static readonly XYZ Duct1Start = new XYZ(0, 0, 120);
        public static readonly XYZ ElbowEnd0 = new XYZ(0, 60, 120);
        public static readonly XYZ ElbowOrigin = new XYZ(0, 72, 120);
        public static readonly XYZ ElbowEnd1 = new XYZ(12, 72, 120);
        public static readonly XYZ Duct2End = new XYZ(72, 72, 120);
        public static readonly XYZ PipeStart = new XYZ(0, 48, 96);
        public static readonly XYZ PipeEnd = new XYZ(48, 48, 96);
        public static readonly XYZ TerminalOrigin = new XYZ(-24, 24, 108);
        public static readonly XYZ TerminalConnector = new XYZ(-24, 24, 111);

        // What the sample maps to in a new document with the example families loaded.
        public const string DuctType = "Rectangular Duct: Mitered Elbows";
        public const string PipeType = "Pipe Types: Standard";
        public const string ElbowFamily = "Rect Duct Elbow";
        public const string ElbowType = "Standard";
        public const string TerminalFamily = "Supply Diffuser";
        public const string TerminalType = "600 x 600";

        /// <summary>
        /// A file of the repository, found above the test assembly or the current directory.
        /// </summary>
        public static string RepositoryPath(string relativePath)
        {
            // Tries the assembly's base directory first, then the working directory, walking each
            // up to the file-system root; the first existing match wins.
            foreach (string start in new[] { AppDomain.CurrentDomain.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    // If relativePath is already absolute, Path.Combine returns it as is, so an
                    // existing absolute path is found on the first try.
                    string path = Path.Combine(dir.FullName, relativePath);
                    if (File.Exists(path))
                        return path;
                }
            }
            // When no ancestor holds the file, the input comes back unchanged, so callers get a
            // relative path rather than an error.
            return relativePath;
        }
    }
}
