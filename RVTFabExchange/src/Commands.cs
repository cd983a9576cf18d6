/*
 * Keeps two element selections, design line and graphics, in static sets on Application so they
 * outlast single commands, and writes both to a RIF file. The six store, display and clear
 * commands only pick one set and its two ribbon buttons and hand them to StoredElements. Store
 * turns on the set's Display and Clear buttons and the export button, while Clear turns its two
 * buttons off and keeps export on only if a set still holds elements. ExportCmd asks for a file
 * name, puts the document into ActiveDocument, runs the extractor on both sets and then remembers
 * the file.
 */
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RVTFabExchange
{
    /// <summary>
    /// Store, display and clear for one stored selection. The design line and the graphics
    /// commands differ only in the set and the buttons they pass.
    /// </summary>
    internal static class StoredElements
    {
        /// <summary>
        /// Adds the current selection to the set; elements already stored stay. Nothing selected
        /// stores nothing and fails with a message.
        /// </summary>
        public static Result Store(ExternalCommandData commandData, ref string message, ElementSet storedElements, RibbonItem displayButton, RibbonItem clearButton)
        {
            // The active document's current selection is read; this command takes no input from
            // the elements argument Revit passes.
            ElementSet selection = commandData.Application.ActiveUIDocument.Selection.Elements;
            if (selection.IsEmpty)
            {
                message = "No elements are selected, so nothing was stored.";
                return Result.Failed;
            }

            // The ElementSet holds each element once, so storing an overlapping selection adds
            // only the new elements.
            foreach (Element element in selection)
            {
                storedElements.Insert(element);
            }

            // At least one set now holds elements, so export is turned on together with this set's
            // buttons.
            displayButton.Enabled = true;
            clearButton.Enabled = true;
            Application.ExportButton.Enabled = true;
            return Result.Succeeded;
        }

        /// <summary>
        /// Makes the stored elements the current selection.
        /// </summary>
        public static Result Display(ExternalCommandData commandData, ElementSet storedElements)
        {
            // The selection set is emptied and then refilled, so whatever was selected before is
            // dropped; an empty stored set leaves nothing selected.
            ElementSet selection = commandData.Application.ActiveUIDocument.Selection.Elements;
            selection.Clear();
            foreach (Element element in storedElements)
            {
                selection.Insert(element);
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Empties the set. Out stays enabled only while the other set still holds elements.
        /// </summary>
        public static Result Clear(ElementSet storedElements, RibbonItem displayButton, RibbonItem clearButton)
        {
            // The set must be emptied before the check below, so that it counts as empty and only
            // the other set decides.
            storedElements.Clear();
            displayButton.Enabled = false;
            clearButton.Enabled = false;
            // For example, clearing the design line set while the graphics set holds three
            // elements gives !(true && false), so export stays enabled.
            Application.ExportButton.Enabled = !(Application.DesignLineElements.IsEmpty && Application.GraphicsElements.IsEmpty);
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Each command runs with manual regeneration inside a transaction Revit opens for it; its
    /// Execute only forwards to StoredElements.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Automatic)]
    public class StoreDesignLineElementsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return StoredElements.Store(commandData, ref message, Application.DesignLineElements, Application.DesignLineDisplayButton, Application.DesignLineClearButton);
        }
    }

    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Automatic)]
    public class DispalyDesignLineElementsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return StoredElements.Display(commandData, Application.DesignLineElements);
        }
    }

    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Automatic)]
    public class ClearDesignLineElementsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return StoredElements.Clear(Application.DesignLineElements, Application.DesignLineDisplayButton, Application.DesignLineClearButton);
        }
    }

    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Automatic)]
    public class StoreGraphicsElementsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return StoredElements.Store(commandData, ref message, Application.GraphicsElements, Application.GraphicsDisplayButton, Application.GraphicsClearButton);
        }
    }

    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Automatic)]
    public class DispalyGraphicsElementsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return StoredElements.Display(commandData, Application.GraphicsElements);
        }
    }

    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Automatic)]
    public class ClearGraphicsElementsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return StoredElements.Clear(Application.GraphicsElements, Application.GraphicsDisplayButton, Application.GraphicsClearButton);
        }
    }

    /// <summary>
    /// Out: writes the stored design line and graphics elements to a RIF file.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Automatic)]
    public class ExportCmd : IExternalCommand
    {
        /// <summary>
        /// The document being exported; the property extractor reads the element types from it.
        /// </summary>
        public static Document ActiveDocument { get; set; }

        /// <summary>
        /// Returns Cancelled when the dialog is dismissed, otherwise Succeeded after the file has
        /// been written.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Must be set before the extractor runs below, because the extractor reads the element
            // types through this property.
            ActiveDocument = commandData.Application.ActiveUIDocument.Document;

            string fileName = Application.LastUsedRIFFile;
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            // The last file seeds the dialog only if it is known and its folder still exists;
            // otherwise the dialog opens with its defaults.
            if (!string.IsNullOrEmpty(fileName) && Directory.Exists(Path.GetDirectoryName(fileName)))
            {
                saveFileDialog.InitialDirectory = Path.GetDirectoryName(fileName);
                saveFileDialog.FileName = Path.GetFileName(fileName);
            }
            // With AddExtension and DefaultExt, a name typed without an extension gets ".RIF"
            // appended.
            saveFileDialog.AddExtension = true;
            saveFileDialog.DefaultExt = "RIF";
            saveFileDialog.Filter = "Revit Import File (*.RIF)|*.RIF";
            // On Cancel nothing is written and the last used file stays as it was.
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
            {
                return Result.Cancelled;
            }

            fileName = saveFileDialog.FileName;
            // The extractor gets both stored sets, the chosen file, true when the document
            // displays metric units, and the file extension.
            new Export.ElementConnectorDataExtractor(commandData, Application.DesignLineElements, Application.GraphicsElements, fileName, ActiveDocument.DisplayUnitSystem == DisplayUnit.METRIC, ".RIF").ExtractData();
            // Recorded only after ExtractData returns, so a run that throws does not change the
            // remembered file.
            Application.SetLastUsedRIFFile(fileName);
            return Result.Succeeded;
        }
    }
}
