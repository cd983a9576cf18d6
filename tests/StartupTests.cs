/*
 * Runs the add-in's startup against a UIControlledApplication wrapping a new
 * ControlledApplication, then checks the ribbon it builds. There must be exactly one panel with
 * the expected name, holding eight push buttons in a set order, each with its text, command class
 * and enabled state.
 */
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Xunit;

namespace RVTFabExchange.Tests
{
    public class StartupTests
    {
        [Fact]
        public void OnStartupBuildsThePanelWithExportDisplayAndClearDisabled()
        {
            UIControlledApplication uiControlled = new UIControlledApplication(new ControlledApplication());

            Assert.Equal(Result.Succeeded, new RVTFabExchange.Application().OnStartup(uiControlled));

            RibbonPanel panel = Assert.Single(uiControlled.GetRibbonPanels());
            Assert.Equal("RME to FAB", panel.Name);
            // Assert.Equal compares the sequences item by item, so button order counts; each item
            // joins text, class name and Enabled with "|", and a bool prints as True or False.
            // Cast fails the test if any item is not a PushButton.
            Assert.Equal(new[]
            {
                "Store Design Line Elements|RVTFabExchange.StoreDesignLineElementsCmd|True",
                "Display Design Selection|RVTFabExchange.DispalyDesignLineElementsCmd|False",
                "Clear Design Selection|RVTFabExchange.ClearDesignLineElementsCmd|False",
                "Store Graphics Elements|RVTFabExchange.StoreGraphicsElementsCmd|True",
                "Display Graphics Selection|RVTFabExchange.DispalyGraphicsElementsCmd|False",
                "Clear Graphics Selection|RVTFabExchange.ClearGraphicsElementsCmd|False",
                "Out|RVTFabExchange.ExportCmd|False",
                "In|RVTFabExchange.ImportCmd|True"
            }, panel.GetItems().Cast<PushButton>().Select(b => b.ItemText + "|" + b.ClassName + "|" + b.Enabled));
        }
    }
}
