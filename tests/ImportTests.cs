/*
 * Tests that import RIF exchange files into a new Revit project and check what the import builds,
 * and one that exports the result back out. Each import test writes a RIF file, either the sample
 * or one built object by object through RifFile. It then creates a document with the needed
 * families through NewDocument, reads the reader's mappings and maps item names to families or
 * curve types. Import then runs ReadItems and the system mapping inside the shared ImportCmd
 * transaction. Assertions look up elements by class, compare connector origins written in inches
 * after scaling them to feet, and read the text collected in ImportCmd.Reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RVTFabExchange.Export;
using RVTFabExchange.Import;
using bXMLManaged;
using Xunit;

namespace RVTFabExchange.Tests
{
    /// <summary>
    /// The import as the In command joins it: the command's setup, the reader's mappings, the
    /// items mapped as the mapping dialog maps them, then ReadItems in the import transaction.
    /// ReadItems shows its progress window owned by the host window, so a real window plays it.
    /// </summary>
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// One inch in feet, Revit's internal length unit: RIF coordinates in these tests are in
        /// inches and are multiplied by this to compare with element positions, so 12 * Inch is one
        /// foot.
        /// </summary>
        private const double Inch = 1.0 / 12.0;
        private readonly Form hostWindow = new Form();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temporary RIF file,
        /// which Dispose deletes.
        /// </summary>
        private readonly string rifFile = Path.GetTempFileName();
        /// <summary>
        /// Only a name here; the folder exists only after WriteFamily runs, which is why Dispose
        /// checks for it first.
        /// </summary>
        private readonly string familyFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ImportTests()
        {
            // Shown before its handle is handed to Application.Revit_hWnd, so a visible owner
            // exists whenever ReadItems opens its progress window.
            hostWindow.Show();
            Application.Revit_hWnd = hostWindow.Handle;
        }

        public void Dispose()
        {
            hostWindow.Close();
            File.Delete(rifFile);
            // Deleted recursively because WriteFamily leaves .rfa files inside it.
            if (Directory.Exists(familyFolder))
                Directory.Delete(familyFolder, true);
        }

        [Fact]
        public void SampleImportsDuctsElbowPipeAndTerminalAsTheFileDescribesThem()
        {
            // The sample that the Sample constants describe;
            // ExampleSampleIsTheSampleTheHelperWrites checks that it matches example/sample.RIF
            // byte for byte.
            RifFile.WriteSample(rifFile);
            Document doc = NewDocument(Sample.ElbowFamily, Sample.TerminalFamily);
            RIFReader reader = ReadMappings();
            // The type name "MEPCurveType" marks a curve-type mapping, where the family argument
            // names the duct or pipe type.
            Map(reader, Sample.Duct, Sample.DuctType, "MEPCurveType");
            Map(reader, Sample.Pipe, Sample.PipeType, "MEPCurveType");
            MappingDimensions elbowDimensions = Map(reader, Sample.Elbow, Sample.ElbowFamily, Sample.ElbowType);
            elbowDimensions.Add(new MappingDimension("Width", "Width"));
            elbowDimensions.Add(new MappingDimension("Height", "Depth"));
            Map(reader, Sample.Terminal, Sample.TerminalFamily, Sample.TerminalType);
            // The system mapping dialog maps the ducts' service; the pipe's stays unmapped.
            ElementId supplyAir = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).First(t => t.Name == "Supply Air").Id;
            ImportCmd.ImpServiceSystem.applyMappingToList(new KeyValuePair<int, string>(supplyAir.IntegerValue, "Supply Air"));

            Import(reader);

            List<Duct> ducts = Elements<Duct>(doc);
            Assert.Equal(2, ducts.Count);
            // The ducts are told apart by the sample's start point of the first duct; the other
            // one must be the second.
            Duct duct1 = ducts.Single(d => HasConnectorAt(d.ConnectorManager, Sample.Duct1Start * Inch));
            Duct duct2 = ducts.Single(d => d != duct1);
            // The first duct ends at the elbow's end 0 and the second starts at its end 1, which
            // places the elbow between them.
            AssertConnectorsAt(duct1.ConnectorManager, Sample.Duct1Start * Inch, Sample.ElbowEnd0 * Inch);
            AssertConnectorsAt(duct2.ConnectorManager, Sample.ElbowEnd1 * Inch, Sample.Duct2End * Inch);
            foreach (Duct duct in ducts)
            {
                // The third argument is a precision of nine decimal places on values in feet.
                Assert.Equal(12 * Inch, duct.get_Parameter("Width").AsDouble(), 9);
                Assert.Equal(8 * Inch, duct.get_Parameter("Height").AsDouble(), 9);
            }
            // The sample gives insulation to the first duct and lining to the second, so each is
            // checked on its own duct.
            Assert.Equal(1 * Inch, duct1.get_Parameter("Insulation Thickness").AsDouble(), 9);
            Assert.Equal(1 * Inch, duct2.get_Parameter("Lining Thickness").AsDouble(), 9);
            Assert.All(ducts, d => Assert.Equal(supplyAir, d.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId()));

            Pipe pipe = Elements<Pipe>(doc).Single();
            AssertConnectorsAt(pipe.ConnectorManager, Sample.PipeStart * Inch, Sample.PipeEnd * Inch);
            Assert.Equal(2 * Inch, pipe.get_Parameter("Diameter").AsDouble(), 9);
            Assert.Equal(ElementId.InvalidElementId, pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId());

            FamilyInstance elbow = Elements<FamilyInstance>(doc).Single(f => f.Symbol.Family.Name == Sample.ElbowFamily);
            Assert.Equal(PartType.Elbow, ((MechanicalFitting)elbow.MEPModel).PartType);
            Assert.Equal(12 * Inch, elbow.get_Parameter("Width").AsDouble(), 9);
            Assert.Equal(8 * Inch, elbow.get_Parameter("Height").AsDouble(), 9);
            List<Element> joined = new List<Element>();
            // Every connector of the elbow contributes the owners it is joined to, apart from the
            // elbow itself; the list must hold the two ducts and nothing else.
            foreach (Connector connector in elbow.MEPModel.ConnectorManager.Connectors)
                foreach (Connector other in connector.AllRefs)
                    if (other.Owner.Id != elbow.Id)
                        joined.Add(other.Owner);
            Assert.Equal(duct1.Id.IntegerValue + " " + duct2.Id.IntegerValue, string.Join(" ", joined.Select(e => e.Id.IntegerValue).OrderBy(i => i)));

            FamilyInstance terminal = Elements<FamilyInstance>(doc).Single(f => f.Symbol.Family.Name == Sample.TerminalFamily);
            AssertConnectorsAt(terminal.MEPModel.ConnectorManager, Sample.TerminalConnector * Inch);
            // The terminal must come out turned with its hand direction along +Y, within Revit's
            // tolerance.
            Assert.True(terminal.HandOrientation.IsAlmostEqualTo(new XYZ(0, 1, 0)), "hand " + terminal.HandOrientation);
            string report = ImportCmd.Reports.ToString();
            // The import writes "not imported" for an item with no mapping, so its absence shows
            // every item in the sample was placed.
            Assert.False(report.Contains("not imported"), report);
        }

        [Fact]
        public void TapIsJoinedToItsRunAndExportedWithThePointOnTheRunAxis()
        {
            // Inches: a 20x10 main along +Y, a tap on its side at Y 60, an 8x8 branch along +X.
            XYZ x = new XYZ(1, 0, 0);
            XYZ y = new XYZ(0, 1, 0);
            // A point on the main's axis (x 0, z 120) at the tap's Y, written as the tap's project
            // origin and expected back unchanged on export.
            XYZ onAxis = new XYZ(0, 60, 120);
            using (RifFile rif = new RifFile(rifFile))
            {
                // The main's two connectors below are 120 inches apart along +Y.
                IntPtr main = rif.AddObject("M1", Sample.Duct, "Supply Air", "Level 1", new XYZ(0, 0, 120), y, -x);
                rif.AddConnector(main, 0, "Rectangular", 20, 10, new XYZ(0, 0, 120), -y, x);
                rif.AddConnector(main, 1, "Rectangular", 20, 10, new XYZ(0, 120, 120), y, x);
                // The main is 20 inches wide and centred on x 0, so its side is at x 10, where the
                // tap starts; the tap is 3 inches long, ending at x 13.
                IntPtr tap = rif.AddObject("S1", "Shoe Tap", "Supply Air", "Level 1", new XYZ(10, 60, 120), x, y);
                rif.AddPOrigin(rif.AddConnector(tap, 0, "Rectangular", 8, 8, new XYZ(10, 60, 120), -x, y), onAxis);
                // The tap's far connector names the branch object and its connector 0, and the
                // branch's connector 0 names the tap's connector 1 back, which links the two.
                rif.AddConnector(tap, 1, "Rectangular", 8, 8, new XYZ(13, 60, 120), x, y, "B1", 0);
                IntPtr branch = rif.AddObject("B1", Sample.Duct, "Supply Air", "Level 1", new XYZ(13, 60, 120), x, y);
                rif.AddConnector(branch, 0, "Rectangular", 8, 8, new XYZ(13, 60, 120), -x, y, "S1", 1);
                // The branch runs 48 inches, from x 13 to x 61.
                rif.AddConnector(branch, 1, "Rectangular", 8, 8, new XYZ(61, 60, 120), x, y);
            }
            Document doc = NewDocument("Rect Duct Tap");
            RIFReader reader = ReadMappings();
            Map(reader, Sample.Duct, Sample.DuctType, "MEPCurveType");
            Map(reader, "Shoe Tap", "Rect Duct Tap", "Standard");

            Import(reader);

            string report = ImportCmd.Reports.ToString();
            Assert.False(report.Contains("Error"), report);
            FamilyInstance tapInstance = Elements<FamilyInstance>(doc).Single();
            // The main is the duct with a connector at its start, (0, 0, 120) inches.
            Duct mainDuct = Elements<Duct>(doc).Single(d => HasConnectorAt(d.ConnectorManager, new XYZ(0, 0, 120) * Inch));
            Connector onMain = tapInstance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().SelectMany(c => c.AllRefs.Cast<Connector>()).Single(c => c.Owner.Id == mainDuct.Id);
            // A Curve connector lies along a duct rather than at its end, so this shows the tap
            // was joined onto the main's side.
            Assert.Equal(ConnectorType.Curve, onMain.ConnectorType);

            // Out with the main, the tap and the branch stored, as ExportCmd runs it.
            ElementSet stored = new ElementSet();
            // The main and the branch are ducts; the tap is added to them as the only family
            // instance.
            foreach (Element element in Elements<Duct>(doc).Concat<Element>(new[] { tapInstance }))
                stored.Insert(element);
            // Set before extracting, as ExportCmd does, so the extractor reads from the imported
            // document; the export overwrites the RIF file that was read in.
            ExportCmd.ActiveDocument = doc;
            new ElementConnectorDataExtractor(new ExternalCommandData(ImportCmd.UIApplication), stored, new ElementSet(), rifFile, false, ".RIF").ExtractData();
            bXMLWrapper written = new bXMLWrapper(rifFile, (int)XmlTags.NO_OF_TAGS);
            // The tag array must be set up after the binary read and before any lookup by tag
            // below.
            written.bXMLFile_ReadBinary();
            bXmlUtils.InitTagArray(written);
            // The objects are the first child of the root.
            IntPtr objects = written.GetChildByIndex(written.RootElement(), 0);
            // The tap's exported object is the one whose GUID attribute equals the instance's
            // UniqueId.
            IntPtr tapObject = Enumerable.Range(0, written.ChildCount(objects)).Select(i => written.GetChildByIndex(objects, i))
                .Single(o => written.GetTextAttribute(o, bXMLManaged.Attribute.GUID) == tapInstance.UniqueId);
            IntPtr tapConnectors = written.GetChildByTag(tapObject, bXMLManaged.Tag.CONNECTORSET);
            // Exactly one of the tap's exported connectors must carry a project origin; the others
            // return IntPtr.Zero from the lookup and are dropped.
            IntPtr pOrigin = Enumerable.Range(0, written.ChildCount(tapConnectors))
                .Select(i => written.GetChildByTag(written.GetChildByIndex(tapConnectors, i), bXMLManaged.Tag.PROJECTORIGIN)).Single(p => p != IntPtr.Zero);
            // The point is compared with the inch values that were written, so the export converts
            // positions from feet back to inches.
            Assert.True(new XYZ(written.GetRealData(pOrigin, 0), written.GetRealData(pOrigin, 1), written.GetRealData(pOrigin, 2)).IsAlmostEqualTo(onAxis), "porigin");
        }

        [Fact]
        public void PipeTapWithoutABranchIsJoinedToItsMain()
        {
            // Inches: a 4" main along +Y, a tap on its side at Y 60 with nothing on its branch side.
            XYZ x = new XYZ(1, 0, 0);
            XYZ y = new XYZ(0, 1, 0);
            using (RifFile rif = new RifFile(rifFile))
            {
                IntPtr mainPipe = rif.AddObject("P1", Sample.Pipe, "Domestic Cold Water", "Level 1", new XYZ(0, 0, 120), y, -x);
                rif.AddConnector(mainPipe, 0, "Round", 4, 4, new XYZ(0, 0, 120), -y, x);
                rif.AddConnector(mainPipe, 1, "Round", 4, 4, new XYZ(0, 120, 120), y, x);
                IntPtr tap = rif.AddObject("T1", "Pipe Tap", "Domestic Cold Water", "Level 1", new XYZ(2, 60, 120), x, y);
                // The tap's connector 0 carries a project origin on the main's axis at x 0, and
                // connector 1 names no other object, so its branch side stays open.
                rif.AddPOrigin(rif.AddConnector(tap, 0, "Round", 2, 2, new XYZ(2, 60, 120), -x, y), new XYZ(0, 60, 120));
                rif.AddConnector(tap, 1, "Round", 2, 2, new XYZ(5, 60, 120), x, y);
            }
            // The tap family is written to a file here rather than loaded from the repository,
            // with two round connectors sized by its Diameter parameter.
            Document doc = NewDocument(WriteFamily("Pipe Tap", "category \"Pipe Fittings\"", "parttype Tap", "type \"Standard\"", "param \"Diameter\" 0.1 length",
                "connector origin 0 0 0.25 dir 0 0 1 width 1 0 0 shape Round size Diameter domain Piping",
                "connector origin 0 0 0 dir 0 0 -1 width 1 0 0 shape Round size Diameter domain Piping"));
            RIFReader reader = ReadMappings();
            Map(reader, Sample.Pipe, Sample.PipeType, "MEPCurveType");
            Map(reader, "Pipe Tap", "Pipe Tap", "Standard");

            Import(reader);

            Pipe main = Elements<Pipe>(doc).Single(p => HasConnectorAt(p.ConnectorManager, new XYZ(0, 0, 120) * Inch));
            FamilyInstance tapInstance = Elements<FamilyInstance>(doc).Single();
            // Even without a branch, one of the tap's connectors must be joined to the main.
            Assert.Contains(tapInstance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().SelectMany(c => c.AllRefs.Cast<Connector>()), c => c.Owner.Id == main.Id);
        }

        [Fact]
        public void EquipmentOfOneServiceFormsASystem()
        {
            XYZ x = new XYZ(1, 0, 0);
            XYZ y = new XYZ(0, 1, 0);
            XYZ z = new XYZ(0, 0, 1);
            using (RifFile rif = new RifFile(rifFile))
            {
                IntPtr fan = rif.AddObject("F1", "Supply Fan", "Supply Air", "Level 1", new XYZ(0, 0, 108), x, y);
                // Each connector is tagged with the Supply Air system, so the fan and the terminal
                // share one service.
                rif.AddSystem(rif.AddConnector(fan, 0, "Rectangular", 12, 12, new XYZ(0, 0, 111), z, x), "Supply Air");
                IntPtr terminal = rif.AddObject("T1", Sample.Terminal, "Supply Air", "Level 1", Sample.TerminalOrigin, x, y);
                rif.AddSystem(rif.AddConnector(terminal, 0, "Rectangular", 12, 12, Sample.TerminalConnector, z, x), "Supply Air");
            }
            // The fan family's single connector is an outgoing supply-air HVAC connector, which
            // lets the import build a system from it.
            Document doc = NewDocument(Sample.TerminalFamily, WriteFamily("Supply Fan", "category \"Mechanical Equipment\"", "type \"Standard\"", "param \"Width\" 1 length",
                "connector origin 0 0 0.25 dir 0 0 1 width 1 0 0 shape Rectangular size Width Width domain Hvac flow Out system SupplyAir"));
            RIFReader reader = ReadMappings();
            Map(reader, "Supply Fan", "Supply Fan", "Standard");
            Map(reader, Sample.Terminal, Sample.TerminalFamily, Sample.TerminalType);

            Import(reader);

            Assert.Equal(2, Elements<FamilyInstance>(doc).Count);
            // The two pieces of equipment must end up in a single mechanical system, not one each.
            Assert.Single(Elements<MechanicalSystem>(doc));
        }

        [Fact]
        public void FlexRunsArePlacedBetweenTheirEndsInFeet()
        {
            // Inches: a flex duct along its three spline points, and a flex pipe with none, which
            // is joined between two stubs at its ends.
            XYZ x = new XYZ(1, 0, 0);
            XYZ y = new XYZ(0, 1, 0);
            // The middle spline point is 12 inches off the straight line, so a flex duct placed
            // through the points bends.
            XYZ[] points = { new XYZ(0, 0, 120), new XYZ(24, 12, 120), new XYZ(48, 0, 120) };
            using (RifFile rif = new RifFile(rifFile))
            {
                IntPtr duct = rif.AddObject("F1", "Flex Duct", "Supply Air", "Level 1", points[0], x, y);
                rif.AddConnector(duct, 0, "Round", 8, 8, points[0], -x, y);
                rif.AddConnector(duct, 1, "Round", 8, 8, points[2], x, y);
                rif.AddPoints(duct, points);
                // The pipe gets no points, so only its two end connectors locate it.
                IntPtr pipe = rif.AddObject("F2", "Flex Pipe", "Domestic Cold Water", "Level 1", new XYZ(0, 48, 96), x, y);
                rif.AddConnector(pipe, 0, "Round", 1, 1, new XYZ(0, 48, 96), -x, y);
                rif.AddConnector(pipe, 1, "Round", 1, 1, new XYZ(36, 48, 96), x, y);
            }
            Document doc = NewDocument();
            RIFReader reader = ReadMappings();
            // Flex runs are mapped as curve types, named by type family and type name as the new
            // project holds them.
            Map(reader, "Flex Duct", "Flex Duct Round: Flex - Round", "MEPCurveType");
            Map(reader, "Flex Pipe", "Flex Pipe Types: Flexible Pipe", "MEPCurveType");

            Import(reader);

            // Each flex run must have exactly two connectors, at its first and last points in
            // feet.
            AssertConnectorsAt(Elements<FlexDuct>(doc).Single().ConnectorManager, points[0] * Inch, points[2] * Inch);
            AssertConnectorsAt(Elements<FlexPipe>(doc).Single().ConnectorManager, new XYZ(0, 48, 96) * Inch, new XYZ(36, 48, 96) * Inch);
        }

        /// <summary>
        /// A Calculation mapping and the formula parser read decimals the same in a culture that
        /// writes them with a comma.
        /// </summary>
        [Fact]
        public void FormulasWithDecimalsGiveTheSameValueInACommaCulture()
        {
            RifFile.WriteSample(rifFile);
            Document doc = NewDocument();
            RIFReader reader = ReadMappings();
            // The sample's duct item, given a dimension A of 12.5 below for the formulas to use.
            ImpItem item = reader.ImpFamilyItemMapping.First(i => i.Name == Sample.Duct);
            item.ItemDimensions.Add(new ImpDimension("A", 12.5));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German writes 12.5 as "12,5", so a parse tied to the current culture would read the
            // formula's numbers differently.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The transaction is started directly because only SetParameter runs, not
                // ReadItems.
                ImportCmd.importTransaction.Start();
                Duct duct = doc.Create.NewDuct(XYZ.Zero, new XYZ(5, 0, 0), new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().First());
                // Width = A*2 = 25 with A at 12.5; DrawingFeetFactor turns it into 25 inches, that
                // is 25 * Inch feet.
                reader.SetParameter(duct, item, new MappingDimension("Width", "A*2") { DimTypeItem = DimType.Calculation, Formula = "A*2" }, true);
                ImportCmd.importTransaction.Commit();
                Assert.Equal(25 * Inch, duct.get_Parameter("Width").AsDouble(), 9);

                // The parser returns an unscaled result: A*2.5 = 12.5 * 2.5 = 31.25.
                MathParser parser = new MathParser("A*2.5", item.ItemDimensions);
                parser.Evaluate();
                Assert.Equal(31.25, parser.Result, 9);
            }
            finally
            {
                // Restored even when an assertion fails, so later tests on this thread keep the
                // original culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PointsEqualWithinTheToleranceHashAlike()
        {
            XYZ point = new XYZ(0.25, 1, 2);
            // Differs from point by far less than Revit's tolerance, so the comparer treats both
            // as one point.
            XYZ almost = new XYZ(0.25 - 1e-12, 1, 2);
            XyzComparer comparer = new XyzComparer();
            Assert.True(comparer.Equals(point, almost));
            // Equal points must hash alike, or a dictionary or set keyed with this comparer would
            // miss one of them.
            Assert.Equal(comparer.GetHashCode(point), comparer.GetHashCode(almost));
        }

        [Fact]
        public void SystemMappingsStayAsTheyWereWhenApplyIsAnsweredNo()
        {
            NewDocument();
            MappingServiceSystem services = ImportCmd.ImpServiceSystem;
            // One FAB service, Supply Air, which is row 0 of the form's grid.
            services.addFABentry("Supply Air");
            services.setRevitSystemTypes();
            int supplyAir = services.lstRevitSystemTypes.First(t => t.Value == "Supply Air").Key;
            int returnAir = services.lstRevitSystemTypes.First(t => t.Value == "Return Air").Key;
            // The starting mapping that must survive the dialog unchanged.
            services.applyMappingToList(new KeyValuePair<int, string>(supplyAir, "Supply Air"));
            using (frmSystemMapping form = new frmSystemMapping())
            {
                form.Show();
                // Cell 1 of row 0 is changed to Return Air, a change the dialog would apply if the
                // answer were Yes.
                form.Controls.OfType<DataGridView>().Single().Rows[0].Cells[1].Value = returnAir;
                // The confirmation is answered No as soon as it shows.
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
                answer.Tick += (sender, e) =>
                {
                    foreach (Form open in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        open.DialogResult = DialogResult.No;
                };
                answer.Start();
                form.Controls.OfType<Button>().Single().PerformClick();
                answer.Stop();

                // The list still holds the single Supply Air mapping, so the grid edit was
                // dropped.
                Assert.Equal(new[] { new KeyValuePair<int, string>(supplyAir, "Supply Air") }, services.lstSystemMappings);
            }
        }

        [Fact]
        public void ItemWithoutMappingIsReportedAsNotImported()
        {
            using (RifFile rif = new RifFile(rifFile))
            {
                IntPtr duct = rif.AddObject("D1", Sample.Duct, "Supply Air", "Level 1", XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0));
                rif.AddConnector(duct, 0, "Rectangular", 12, 8, XYZ.Zero, new XYZ(-1, 0, 0), new XYZ(0, 1, 0));
                rif.AddConnector(duct, 1, "Rectangular", 12, 8, new XYZ(60, 0, 0), new XYZ(1, 0, 0), new XYZ(0, 1, 0));
            }
            Document doc = NewDocument();
            // No item is mapped, so the duct has nothing to be placed as.
            RIFReader reader = ReadMappings();

            Import(reader);

            Assert.Empty(Elements<Duct>(doc));
            string report = ImportCmd.Reports.ToString();
            // The report names the unmapped item in quotes.
            Assert.True(report.Contains("'" + Sample.Duct + "' not imported."), report);
        }

        [Fact]
        public void ExampleSampleIsTheSampleTheHelperWrites()
        {
            RifFile.WriteSample(rifFile);
            Assert.Equal(File.ReadAllBytes(Sample.RepositoryPath("example/sample.RIF")), File.ReadAllBytes(rifFile));
        }

        [Fact]
        public void ExistingDefaultMappingFileIsKept()
        {
            string assemblyPath = Application.AssemblyPath;
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "RvtMapDefinition.MAP"), "saved");
            try
            {
                // Redirects the folder where GetBIXFile looks for RvtMapDefinition.MAP to the one
                // holding the saved file.
                Application.AssemblyPath = Path.Combine(folder, "RVTFabExchange.dll");
                string mapFile;
                Assert.True(Utils.GetBIXFile(out mapFile));
                // The file there keeps its text, so an existing mapping file is not replaced by a
                // default.
                Assert.Equal("saved", File.ReadAllText(mapFile));
            }
            finally
            {
                // Restores the static path even when an assertion fails.
                Application.AssemblyPath = assemblyPath;
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A new project with the named families loaded, made the active document of the import.
        /// </summary>
        private static Document NewDocument(params string[] families)
        {
            Autodesk.Revit.ApplicationServices.Application application = new Autodesk.Revit.ApplicationServices.Application();
            Document doc = application.NewProjectDocument("");
            UIApplication uiApplication = new UIApplication(application);
            uiApplication.ActiveUIDocument = new UIDocument(doc);
            // Init binds the import command to the new UI application and document before any
            // reading.
            ImportCmd.Init(uiApplication);
            // RIF lengths in these tests are inches, so read values are scaled by one twelfth into
            // feet.
            ImportCmd.DrawingFeetFactor = Inch;
            // Loading families changes the document, so it runs in its own transaction.
            Transaction transaction = new Transaction(doc, "Load families");
            transaction.Start();
            foreach (string family in families)
            {
                Family loaded;
                // A rooted path comes from WriteFamily and is loaded as given; a plain name is
                // looked up in the repository's example/families folder.
                Assert.True(doc.LoadFamily(Path.IsPathRooted(family) ? family : Sample.RepositoryPath("example/families/" + family + ".rfa"), out loaded));
            }
            transaction.Commit();
            return doc;
        }

        private RIFReader ReadMappings()
        {
            RIFReader reader = new RIFReader(rifFile);
            // A false result fails the test here, before any mapping is made.
            Assert.True(reader.ReadMappings());
            return reader;
        }

        /// <summary>
        /// Maps an item as the mapping dialog does when a family type or a curve type is picked.
        /// </summary>
        private static MappingDimensions Map(RIFReader reader, string item, string family, string type)
        {
            // Creates or fetches the mapping of the item to the family and type, and returns its
            // dimension list for further pairs.
            return reader.MappingFamilyDictionary.DimensionMappings(item, family, type);
        }

        private static void Import(RIFReader reader)
        {
            ImportCmd.importTransaction.Start();
            reader.ReadItems();
            // Systems are applied after ReadItems has created the elements, within the same
            // transaction, so both are committed together.
            ImportCmd.ImpServiceSystem.applySystemToElements();
            ImportCmd.importTransaction.Commit();
        }

        /// <summary>
        /// Writes a family file (stubs/RevitAPI/FamilyFile.cs) into the test's family folder.
        /// </summary>
        private string WriteFamily(string name, params string[] lines)
        {
            Directory.CreateDirectory(familyFolder);
            string path = Path.Combine(familyFolder, name + ".rfa");
            // One line of the family description per entry.
            File.WriteAllLines(path, lines);
            return path;
        }

        private static List<T> Elements<T>(Document doc) where T : Element
        {
            // OfType keeps only elements of T, dropping any other class the filter lets through.
            return new FilteredElementCollector(doc).WherePasses(new ElementClassFilter(typeof(T))).ToElements().OfType<T>().ToList();
        }

        private static bool HasConnectorAt(ConnectorManager manager, XYZ point)
        {
            // Within Revit's default tolerance, so rounding after the inch-to-foot scaling does
            // not fail the match.
            return manager.Connectors.Cast<Connector>().Any(c => c.Origin.IsAlmostEqualTo(point));
        }

        private static void AssertConnectorsAt(ConnectorManager manager, params XYZ[] points)
        {
            List<Connector> connectors = manager.Connectors.Cast<Connector>().ToList();
            // The connector count must equal the number of points, so an extra connector fails
            // even when every point is found.
            Assert.Equal(points.Length, connectors.Count);
            foreach (XYZ point in points)
                Assert.True(HasConnectorAt(manager, point), "no connector at " + point);
        }
    }
}
