/*
 * Tests for the pieces the mapping dialog uses, apart from any import run. One writes a family
 * dictionary to a .MAP file and reads it back into a new dictionary. Others run
 * ExpressionCalculator on a valid formula and on refused text, and check that FamilyLoader reports
 * mapped families absent from a new project. ShownMessages captures what the loader shows by
 * redirecting the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using RVTFabExchange.Import;
using Xunit;

namespace RVTFabExchange.Tests
{
    /// <summary>
    /// What the mapping dialog rests on: the .MAP file its Save and Read Mapping buttons write and
    /// read, the formula evaluation of Calculation mappings, and the check for mapped families.
    /// </summary>
    public class MappingTests
    {
        [Fact]
        public void MapFileRoundTripRestoresFamilyPlacementAndDimensionMappings()
        {
            string mapFile = Path.GetTempFileName();
            try
            {
                MappingFamilyDictionary written = new MappingFamilyDictionary();
                // Creates the Elbow mapping with its family and type; MappingFamily then returns
                // the same entry so its placement options can be set.
                MappingDimensions dimensions = written.DimensionMappings("Elbow", "Elbow Family", "Standard");
                MappingFamily family = written.MappingFamily("Elbow");
                family.HostFaceType = HostFaceType.Wall;
                family.Flip = true;
                family.HandOriented = false;
                dimensions.Add(new MappingDimension("Width", "A"));
                dimensions.Add(new MappingDimension("Length", "2.5") { DimTypeItem = DimType.Constant, ConstValue = 2.5 });
                dimensions.Add(new MappingDimension("Depth", "A*2") { DimTypeItem = DimType.Calculation, Formula = "A*2" });
                written.WriteXml(mapFile);

                MappingFamilyDictionary read = new MappingFamilyDictionary();
                read.ReadXml(mapFile);

                // The read dictionary is indexed by item name.
                MappingFamily restored = read["Elbow"];
                Assert.Equal("Elbow Family", restored.FamilyName);
                Assert.Equal("Standard", restored.FamilyType);
                Assert.Equal(HostFaceType.Wall, restored.HostFaceType);
                Assert.True(restored.Flip);
                Assert.False(restored.HandOriented);
                // The dimension mappings come back in the order they were added, each keeping its
                // kind and value.
                Assert.Collection(restored.itemDimensionMappings,
                    d => { Assert.Equal("Width", d.RevitDimName); Assert.Equal(DimType.Dimension, d.DimTypeItem); Assert.Equal("A", d.ImpDimName); },
                    d => { Assert.Equal("Length", d.RevitDimName); Assert.Equal(DimType.Constant, d.DimTypeItem); Assert.Equal(2.5, d.ConstValue); },
                    d => { Assert.Equal("Depth", d.RevitDimName); Assert.Equal(DimType.Calculation, d.DimTypeItem); Assert.Equal("A*2", d.Formula); });
            }
            finally
            {
                File.Delete(mapFile);
            }
        }

        [Fact]
        public void CalculatorEvaluatesAFormula()
        {
            // (2 + 4) * 4 / 8 = 3.
            Assert.Equal(3.0, ExpressionCalculator.Calculate("(2 + 4) * Math.Sqrt(16) / 8"), 9);
        }

        /// <summary>
        /// Text outside the allowed characters is refused before compiling; a formula that does
        /// not compile is refused with the compiler's message.
        /// </summary>
        [Theory]
        [InlineData("System.IO.File.Delete(\"x\")")]
        [InlineData("2 *")]
        public void CalculatorRefusesText(string text)
        {
            // The first text uses characters the calculator does not allow; the second stops
            // mid-expression and does not compile.
            Assert.ThrowsAny<Exception>(() => ExpressionCalculator.Calculate(text));
        }

        [Fact]
        public void FamilyLoaderReportsMappedFamiliesMissingFromTheDocument()
        {
            Document doc = new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument("");
            MappingFamilyDictionary dictionary = new MappingFamilyDictionary();
            ImpItem elbow = new ImpItem("Elbow", dictionary);
            elbow.Family = "No Such Family";
            elbow.FamilySymbolName = "Standard";
            ImpItem duct = new ImpItem("Duct", dictionary);
            duct.Family = "No Such Duct Type";
            duct.FamilySymbolName = "MEPCurveType";
            FamilyLoader loader = new FamilyLoader(Path.GetTempPath());

            loader.CheckFamilies(new List<ImpItem> { elbow, duct }, doc);
            string shown = ShownMessages(loader);
            Assert.Contains("No Such Family", shown);
            // A mapping with the type name MEPCurveType names a duct or pipe type, not a family,
            // so it is not reported as missing.
            Assert.DoesNotContain("No Such Duct Type", shown);

            // With no family named, the elbow is not checked, and nothing is shown.
            elbow.Family = null;
            loader.CheckFamilies(new List<ImpItem> { elbow, duct }, doc);
            Assert.Equal(string.Empty, ShownMessages(loader));
        }

        /// <summary>
        /// The host stand-in's task dialog writes to the console.
        /// </summary>
        private static string ShownMessages(FamilyLoader loader)
        {
            TextWriter console = Console.Out;
            StringWriter shown = new StringWriter();
            // The console output is captured here and restored in finally, even if ShowMessages
            // throws.
            Console.SetOut(shown);
            try
            {
                loader.ShowMessages();
            }
            finally
            {
                Console.SetOut(console);
            }
            return shown.ToString();
        }
    }
}
