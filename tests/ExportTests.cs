/*
 * Runs the add-in's element-set commands and its export against a small Revit project built fresh
 * for each test, then checks the add-in's static state, the UI selection and the written file. The
 * constructor starts the add-in, empties its static design-line and graphics sets, and models the
 * ducts, elbow and pipe. Dispose closes the host window and deletes the temp file. Binary exports
 * are read back through bXMLWrapper, with tag names registered only after the read, and text
 * exports are read as lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using bXMLManaged;
using RVTFabExchange.Export;
using Xunit;

namespace RVTFabExchange.Tests
{
    /// <summary>
    /// The Store, Display, Clear and Out commands on an imperial project holding two ducts
    /// joined by an elbow and a pipe. The export's progress window is owned by the host window,
    /// so a real window plays it.
    /// </summary>
    public class ExportTests : IDisposable
    {
        private readonly Form hostWindow = new Form();
        private readonly string rifFile = Path.GetTempFileName();
        private readonly Document doc;
        private readonly ExternalCommandData commandData;
        private readonly Duct duct1;
        private readonly Duct duct2;
        private readonly Pipe pipe;
        private readonly FamilyInstance elbow;

        public ExportTests()
        {
            hostWindow.Show();
            // Application here is the add-in's own class, found before the Revit one named in the
            // usings, so the Revit application below has to be spelled out in full.
            new Application().OnStartup(new UIControlledApplication(new ControlledApplication()));
            Application.Revit_hWnd = hostWindow.Handle;
            // The sets are static, so entries stored by an earlier test would otherwise still be
            // there.
            Application.DesignLineElements.Clear();
            Application.GraphicsElements.Clear();

            Autodesk.Revit.ApplicationServices.Application application = new Autodesk.Revit.ApplicationServices.Application();
            doc = application.NewProjectDocument("");
            UIApplication uiApplication = new UIApplication(application);
            uiApplication.ActiveUIDocument = new UIDocument(doc);
            commandData = new ExternalCommandData(uiApplication);

            // Feet: duct1 runs along X at height 2 into an elbow that turns along Y into duct2.
            Transaction transaction = new Transaction(doc, "Model");
            transaction.Start();
            Family family;
            // The elbow family becomes the duct type's elbow so that NewElbowFitting has a fitting
            // to place between the two ducts.
            Assert.True(doc.LoadFamily(Sample.RepositoryPath("example/families/Rect Duct Elbow.rfa"), out family));
            DuctType ductType = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().First(t => t.Name.StartsWith("Rectangular"));
            ductType.Elbow = family.Symbols.Cast<FamilySymbol>().First();
            duct1 = doc.Create.NewDuct(new XYZ(0, 0, 2), new XYZ(5, 0, 2), ductType);
            duct2 = doc.Create.NewDuct(new XYZ(6, 1, 2), new XYZ(6, 5, 2), ductType);
            foreach (Duct duct in new[] { duct1, duct2 })
            {
                duct.get_Parameter("Width").Set(1.0);
                duct.get_Parameter("Height").Set(0.5);
            }
            // End 1 of duct1 is at (5,0,2) feet and end 0 of duct2 at (6,1,2), which the exports
            // report as (60,0,24) and (72,12,24) inches.
            elbow = doc.Create.NewElbowFitting(End(duct1, 1), End(duct2, 0));
            ConnectorSet ductEnds = new ConnectorSet();
            ductEnds.Insert(End(duct1, 0));
            // The system is built from duct1's open start alone; the export test expects its name
            // on duct2 and the elbow too, while the unconnected pipe reports Undefined.
            doc.Create.NewMechanicalSystem(null, ductEnds, DuctSystemType.SupplyAir);
            PipeType pipeType = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>().First();
            pipe = doc.Create.NewPipe(new XYZ(0, 3, 2), new XYZ(4, 3, 2), pipeType);
            transaction.Commit();
        }

        public void Dispose()
        {
            hostWindow.Close();
            File.Delete(rifFile);
        }

        [Fact]
        public void StoreDisplayAndClearKeepTheSelectionsAndSetTheButtons()
        {
            ElementSet selection = commandData.Application.ActiveUIDocument.Selection.Elements;
            string message = null;

            // With nothing selected the store command fails with a message and leaves every button
            // off.
            Assert.Equal(Result.Failed, new StoreDesignLineElementsCmd().Execute(commandData, ref message, new ElementSet()));
            Assert.False(string.IsNullOrEmpty(message));
            Assert.True(Application.DesignLineElements.IsEmpty);
            Assert.False(Application.DesignLineDisplayButton.Enabled);
            Assert.False(Application.ExportButton.Enabled);

            selection.Insert(duct1);
            Assert.Equal(Result.Succeeded, new StoreDesignLineElementsCmd().Execute(commandData, ref message, new ElementSet()));
            selection.Clear();
            selection.Insert(pipe);
            // Storing the pipe after duct1 adds to the set rather than replacing it, as the stored
            // order duct1, pipe shows.
            Assert.Equal(Result.Succeeded, new StoreDesignLineElementsCmd().Execute(commandData, ref message, new ElementSet()));
            selection.Clear();
            selection.Insert(elbow);
            Assert.Equal(Result.Succeeded, new StoreGraphicsElementsCmd().Execute(commandData, ref message, new ElementSet()));
            Assert.Equal(new[] { duct1.Id, pipe.Id }, Application.DesignLineElements.Cast<Element>().Select(e => e.Id));
            Assert.True(Application.DesignLineDisplayButton.Enabled && Application.DesignLineClearButton.Enabled);
            Assert.True(Application.GraphicsDisplayButton.Enabled && Application.GraphicsClearButton.Enabled);
            Assert.True(Application.ExportButton.Enabled);

            // Display replaces the selection, which held only the elbow, with the stored
            // design-line elements.
            Assert.Equal(Result.Succeeded, new DispalyDesignLineElementsCmd().Execute(commandData, ref message, new ElementSet()));
            Assert.Equal(new[] { duct1.Id, pipe.Id }, selection.Cast<Element>().Select(e => e.Id));
            Assert.Equal(Result.Succeeded, new DispalyGraphicsElementsCmd().Execute(commandData, ref message, new ElementSet()));
            Assert.Equal(new[] { elbow.Id }, selection.Cast<Element>().Select(e => e.Id));

            Assert.Equal(Result.Succeeded, new ClearDesignLineElementsCmd().Execute(commandData, ref message, new ElementSet()));
            Assert.True(Application.DesignLineElements.IsEmpty);
            Assert.False(Application.DesignLineDisplayButton.Enabled || Application.DesignLineClearButton.Enabled);
            // Export stays on while the graphics set still holds the elbow and goes off only once
            // both sets are empty.
            Assert.True(Application.ExportButton.Enabled);
            Assert.Equal(Result.Succeeded, new ClearGraphicsElementsCmd().Execute(commandData, ref message, new ElementSet()));
            Assert.False(Application.GraphicsDisplayButton.Enabled || Application.GraphicsClearButton.Enabled);
            Assert.False(Application.ExportButton.Enabled);
        }

        [Fact]
        public void ExportWritesDesignElementsAndThenGraphicsElementsWithMeshesInInches()
        {
            Application.DesignLineElements.Insert(duct1);
            Application.DesignLineElements.Insert(duct2);
            Application.DesignLineElements.Insert(pipe);
            Application.GraphicsElements.Insert(elbow);
            // duct1 is in both sets; the export writes it once, in its design-line place, and
            // gives it a mesh because it is also a graphics element.
            Application.GraphicsElements.Insert(duct1);

            // As ExportCmd does once the file is chosen.
            ExportCmd.ActiveDocument = doc;
            // The project is imperial, so the metric flag is false and lengths come out in inches:
            // the 1 foot duct width as 12, the 2 feet height of the runs as 24.
            new ElementConnectorDataExtractor(commandData, Application.DesignLineElements, Application.GraphicsElements, rifFile, doc.DisplayUnitSystem == DisplayUnit.METRIC, ".RIF").ExtractData();

            bXMLWrapper reader = new bXMLWrapper(rifFile, (int)XmlTags.NO_OF_TAGS);
            reader.bXMLFile_ReadBinary();
            // Tag names are registered after the read, so the ids resolve through the names stored
            // in the file.
            bXmlUtils.InitTagArray(reader);
            // The written objects are the children of the root's first child, in the order duct1,
            // duct2, pipe, elbow.
            IntPtr[] written = Children(reader, reader.GetChildByIndex(reader.RootElement(), 0));
            Assert.Equal(new[] { duct1.UniqueId, duct2.UniqueId, pipe.UniqueId, elbow.UniqueId }, written.Select(o => reader.GetTextAttribute(o, bXMLManaged.Attribute.GUID)));
            Assert.Equal(new[] { "Rectangular Duct", "Rectangular Duct", "Pipe", "Rect Duct Elbow_Standard" }, written.Select(o => reader.GetTextData(reader.GetChildByTag(o, bXMLManaged.Tag.FABRICATIONCABLE))));
            Assert.Equal(new[] { "SupplyAir_Mechanical System 1", "SupplyAir_Mechanical System 1", "Undefined", "SupplyAir_Mechanical System 1" },
                written.Select(o => reader.GetTextData(reader.GetChildByIndex(reader.GetChildByTag(o, bXMLManaged.Tag.FABRICATIONSERVICE), 0))));

            IntPtr[] duct1Ends = Children(reader, reader.GetChildByTag(written[0], bXMLManaged.Tag.CONNECTORSET));
            // duct1 runs from 0 to 5 feet along X at 2 feet height, giving ends (0,0,24) and
            // (60,0,24) in inches.
            Assert.Equal(new double[] { 0, 0, 24, 60, 0, 24 }, duct1Ends.SelectMany(c => Reals(reader, reader.GetChildByTag(c, bXMLManaged.Tag.ORIGIN), 3)));
            // Width 1.0 and height 0.5 feet come back as 12 and 6 inches, compared to nine decimal
            // places.
            Assert.Equal(12, reader.GetRealData(reader.GetChildByTag(duct1Ends[0], bXMLManaged.Tag.WIDTH)), 9);
            Assert.Equal(6, reader.GetRealData(reader.GetChildByTag(duct1Ends[0], bXMLManaged.Tag.HEIGHT)), 9);
            Assert.Equal("SupplyAir_Mechanical System 1", reader.GetTextData(reader.GetChildByTag(duct1Ends[0], bXMLManaged.Tag.STRING)));
            IntPtr[] elbowEnds = Children(reader, reader.GetChildByTag(written[3], bXMLManaged.Tag.CONNECTORSET));
            Assert.Equal(new double[] { 60, 0, 24, 72, 12, 24 }, elbowEnds.SelectMany(c => Reals(reader, reader.GetChildByTag(c, bXMLManaged.Tag.ORIGIN), 3)));

            // A run's frame: X against its first end's direction, origin at that end.
            double[] ductMatrix = Reals(reader, reader.GetChildByTag(written[0], bXMLManaged.Tag.TRANSFORM), 16);
            // Entries 0 to 2 hold the X axis and 12 to 14 the origin: duct1's first end points
            // along -X, so X is (1,0,0), and the origin is that end at (0,0,24).
            Assert.Equal(new double[] { 1, 0, 0, 0, 0, 24 }, ductMatrix.Take(3).Concat(ductMatrix.Skip(12).Take(3)));
            double[] elbowMatrix = Reals(reader, reader.GetChildByTag(written[3], bXMLManaged.Tag.TRANSFORM), 16);
            // The twelve indices skip 3, 7, 11 and 15, leaving the 3 by 3 rotation and the origin:
            // the elbow's frame is unrotated and sits at (72,0,24), where duct1's axis (y 0) meets
            // duct2's axis (x 72).
            Assert.Equal(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 72, 0, 24 }, new[] { 0, 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14 }.Select(i => elbowMatrix[i]));

            IntPtr[] properties = Children(reader, reader.GetChildByTag(written[0], (int)enum_SLXType.dimensions));
            IntPtr width = properties.First(p => reader.GetTextAttribute(p, (int)enum_SLXAttribute.name) == "Width");
            Assert.Equal(12, reader.GetRealData(width), 9);

            // Only the graphics-set elements, duct1 and the elbow, get a rep child.
            Assert.Equal(new[] { true, false, false, true }, written.Select(o => reader.GetChildByTag(o, (int)enum_SLXType.rep) != IntPtr.Zero));
            IntPtr solid = reader.GetChildByTag(reader.GetChildByTag(written[3], (int)enum_SLXType.rep), (int)enum_SLXType.solid);
            IntPtr mesh = reader.GetChildByTag(reader.GetChildByTag(solid, (int)enum_SLXType.t), (int)enum_SLXType.mesh);
            Assert.NotEqual(0, reader.ChildCount(reader.GetChildByTag(mesh, (int)enum_SLXType.faces)));
            Assert.NotEqual(0, reader.ChildCount(reader.GetChildByTag(mesh, (int)enum_SLXType.vertices)));
        }

        [Fact]
        public void TextExportWritesALineForEachElementWithItsConnectors()
        {
            Application.DesignLineElements.Insert(duct1);
            Application.DesignLineElements.Insert(elbow);

            ExportCmd.ActiveDocument = doc;
            // With the graphics set emptied by the constructor, the text export holds one line
            // each for duct1 and the elbow.
            new ElementConnectorDataExtractor(commandData, Application.DesignLineElements, Application.GraphicsElements, rifFile, false, ".txt").ExtractData();

            string[] lines = File.ReadAllLines(rifFile);
            // Each line gives the names, the connector count 2, then for each end its shape, width
            // x height in inches, origin, a direction pointing out of the element, and one more
            // vector.
            Assert.Equal(new[] {
                "Rectangular Duct,,Standard,2,Rectangular,12x6,(0,0,24),(-1,0,0),(0,1,0),Rectangular,12x6,(60,0,24),(1,0,0),(0,1,0)",
                "Rect Duct Elbow,Standard,Standard,2,Rectangular,12x6,(60,0,24),(-1,0,0),(0,1,0),Rectangular,12x6,(72,12,24),(0,1,0),(1,0,0)" }, lines);
        }

        private static Connector End(MEPCurve curve, int index)
        {
            // Connectors are taken in the manager's order; the constructor relies on index 0 being
            // a curve's start and 1 its end, as the exported origins confirm.
            return curve.ConnectorManager.Connectors.Cast<Connector>().ElementAt(index);
        }

        private static IntPtr[] Children(bXMLWrapper reader, IntPtr parent)
        {
            return Enumerable.Range(0, reader.ChildCount(parent)).Select(i => reader.GetChildByIndex(parent, i)).ToArray();
        }

        private static double[] Reals(bXMLWrapper reader, IntPtr element, int count)
        {
            // Rounded, so that values worked out in feet compare equal to whole inches.
            return Enumerable.Range(0, count).Select(i => Math.Round(reader.GetRealData(element, i), 9)).ToArray();
        }
    }
}
