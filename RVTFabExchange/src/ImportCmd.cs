using System;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RVTFabExchange.Import;

namespace RVTFabExchange
{
    /// <summary>
    /// The import command: asks for a RIF file, lets the user map its items in the mapping
    /// dialog, then builds the model in one transaction and shows the report. The statics are the
    /// state the import classes share while it runs.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ImportCmd : IExternalCommand
    {
        public static Document ActiveDocument { get; private set; }

        public static Autodesk.Revit.Creation.Document CreationDocument { get; private set; }

        public static UIApplication UIApplication { get; private set; }

        /// <summary>
        /// File units to feet, set by the mapping dialog: 1/12 for inches, 1/304.8 for millimetres.
        /// </summary>
        public static double DrawingFeetFactor { get; set; }

        public static MappingServiceSystem ImpServiceSystem { get; private set; }

        internal static ImportReport Reports { get; private set; }

        /// <summary>
        /// Wraps ReadItems. Created but not started before the mapping dialog opens, which opens
        /// transactions of its own while this one has not started.
        /// </summary>
        public static Transaction importTransaction;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Init(commandData.Application);

                string rifFile;
                if (!Utils.GetRIFFile(out rifFile))
                    return Result.Cancelled;
                Application.SetLastUsedRIFFile(rifFile);

                string mapFile;
                if (!Utils.GetBIXFile(out mapFile))
                    return Result.Failed;

                RIFReader reader = new RIFReader(rifFile);
                if (!reader.ReadMappings() || reader.ImpFamilyItemMapping.Count == 0)
                {
                    TaskDialog.Show("FAB to RME", "No objects to import were found in\n" + rifFile);
                    return Result.Cancelled;
                }

                MappingUI mappingUI = new MappingUI(reader, mapFile);
                if (mappingUI.ShowDialog() != DialogResult.OK)
                    return Result.Cancelled;
                Application.SetSettings();

                importTransaction.Start();
                reader.ReadItems();
                ImpServiceSystem.applySystemToElements();
                importTransaction.Commit();

                TaskDialog.Show("FAB to RME", Reports.ToString());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Sets the shared state for an import into the active document of uiApplication.
        /// </summary>
        internal static void Init(UIApplication uiApplication)
        {
            UIApplication = uiApplication;
            ActiveDocument = uiApplication.ActiveUIDocument.Document;
            CreationDocument = ActiveDocument.Create;
            importTransaction = new Transaction(ActiveDocument, "FAB to RME import");
            Reports = new ImportReport();
            ImpServiceSystem = new MappingServiceSystem();
            RevitUtils.Init();
        }
    }
}
