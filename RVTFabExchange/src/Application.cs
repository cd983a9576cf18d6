/*
 * Sets up a Revit ribbon panel when Revit starts, with buttons that run command classes from this
 * same assembly. The panel has two stacked groups (store, display and clear, one for design line
 * elements and one for graphics elements) and two large buttons for export and import. Static
 * members hold state that lives for the whole Revit session: the two element sets, the ribbon
 * button handles, the assembly path, the main window handle and the TempX/TempY offsets. Per-user
 * values are read from and written to Properties.Settings: the last RIF and BIX file paths, the
 * import-inch flag and TempX/TempY. OnStartup has to run before FamilyLibraryPath, because only
 * OnStartup stores the application object that FamilyLibraryPath reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace RVTFabExchange
{
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Automatic)]
    public class Application : IExternalApplication
    {
        /// <summary>
        /// Static, so one set of each kind is shared by every command for the whole session. The
        /// getters below hand out this same instance, so callers can add and remove elements even
        /// though they cannot swap the set itself.
        /// </summary>
        private static ElementSet _designLineElements = new ElementSet();
        private static ElementSet _graphicsElements = new ElementSet();

        public static ElementSet DesignLineElements
        {
            get { return _designLineElements; }
        }

        public static ElementSet GraphicsElements
        {
            get { return _graphicsElements; }
        }

        /// <summary>
        /// Assigned only in OnStartup. Calling FamilyLibraryPath before startup finds it null.
        /// </summary>
        private static UIControlledApplication UiControlledApplication { get; set; }

        /// <summary>
        /// Every PushButtonData below is given this path, so Revit loads each named command class
        /// from this DLL.
        /// </summary>
        public static string AssemblyPath { get; set; }

        /// <summary>
        /// Get the last used RIF file. If not existing, empty string.
        /// </summary>
        public static string LastUsedRIFFile
        {
            get { return Properties.Settings.Default.LastRIFFile; }
        }

        /// <summary>
        /// Get the last used BIX file. If not existing, empty string
        /// </summary>
        public static string LastUsedBIXFile
        {
            get { return Properties.Settings.Default.LastBIXFile; }
        }

        /// <summary>
        /// TempX and TempY are loaded by GetSettings and written back by SetSettings, which also
        /// builds Constants.MoveAwayVector from them with Z set to 0.
        /// </summary>
        public static double TempX { get; set; }

        public static double TempY { get; set; }

        /// <summary>
        /// The Revit main window handle.
        /// </summary>
        public static IntPtr Revit_hWnd { get; set; }

        public Result OnStartup(UIControlledApplication application)
        {
            bool success = false;

            success = true;

            if (success)
            {
                AssemblyPath = Assembly.GetExecutingAssembly().Location;
                UiControlledApplication = application;

                // Process.MainWindowHandle is IntPtr.Zero when the process has no main window at
                // that moment.
                Revit_hWnd = Process.GetCurrentProcess().MainWindowHandle;

                addMAPRibbon(application);
                GetSettings();
            }
            else
            {
                TaskDialog.Show("FAB to RME", "The Component has expired and cannot be loaded");
            }

            if (!success)
            {
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Export
        /// </summary>
        public static RibbonItem ExportButton { get; set; }

        /// <summary>
        /// Import
        /// </summary>
        public static RibbonItem ImportButton { get; set; }

        /// <summary>
        /// DesignLineDisplay
        /// </summary>
        public static RibbonItem DesignLineDisplayButton { get; set; }

        /// <summary>
        /// DesginLineClear
        /// </summary>
        public static RibbonItem DesignLineClearButton { get; set; }

        /// <summary>
        /// GraphicsDisplay
        /// </summary>
        public static RibbonItem GraphicsDisplayButton { get; set; }

        /// <summary>
        /// GraphicsClear
        /// </summary>
        public static RibbonItem GraphicsClearButton { get; set; }

        /// <summary>
        /// getBitMapSource
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private BitmapSource getBitmapSource(string filePath)
        {
            // Manifest resource names are the default namespace plus the folder path plus the file
            // name, as in "RVTFabExchange.Resources.design.ico". An unknown name gives null, and
            // the button is then left without an image.
            Stream imgStream = GetType().Assembly.GetManifestResourceStream(filePath);
            if (imgStream != null)
            {
                BitmapDecoder decoder = BitmapDecoder.Create(
                                        imgStream,
                                        BitmapCreateOptions.None,
                                        BitmapCacheOption.None);
                // An .ico file can hold several images. Only the first frame is used, whatever its
                // size.
                return decoder.Frames[0];
            }
            return null;
        }

        /// <summary>
        /// addMAPRibbon
        /// </summary>
        /// <param name="application"></param>
        private void addMAPRibbon(UIControlledApplication application)
        {
            //Attempt at Reading/Saving User Setting for NAS Test PC/Enviroment
            GetSettings();

            //Add Ribbon Panel
            RibbonPanel panel = application.CreateRibbonPanel("RME to FAB");


            // RME Items
            PushButtonData designLineSaveButtonData = new PushButtonData(
                "Store Design Line Elements",
                "Store Design Line Elements",
                AssemblyPath,
                "RVTFabExchange.StoreDesignLineElementsCmd");
            designLineSaveButtonData.ToolTip = "Stores currently selected elements to be exported as part of a design line.";
            designLineSaveButtonData.Image = getBitmapSource("RVTFabExchange.Resources.design.ico");

            PushButtonData designLineDisplayButtonData = new PushButtonData(
                "Display Design Selection",
                "Display Design Selection",
                AssemblyPath,
                "RVTFabExchange.DispalyDesignLineElementsCmd");
            designLineDisplayButtonData.ToolTip = "Highlights currently stored design line elements.";
            designLineDisplayButtonData.Image = getBitmapSource("RVTFabExchange.Resources.display.ico");

            PushButtonData designLineClearButtonData = new PushButtonData(
                "Clear Design Selection",
                "Clear Design Selection",
                AssemblyPath,
                "RVTFabExchange.ClearDesignLineElementsCmd");
            designLineClearButtonData.ToolTip = "Clears currently stored design line elements.";
            designLineClearButtonData.Image = getBitmapSource("RVTFabExchange.Resources.clear.ico");

            // AddStackedItems returns the items in the order they are passed: index 0 is store, 1
            // is display, 2 is clear. Only display and clear are kept, because they are disabled
            // at the end of this method.
            IList<RibbonItem> designLineItems = panel.AddStackedItems(
                designLineSaveButtonData,
                designLineDisplayButtonData,
                designLineClearButtonData);

            DesignLineDisplayButton = designLineItems[1];
            DesignLineClearButton = designLineItems[2];

            panel.AddSeparator();

            // Graphics Items
            PushButtonData graphicsStoreButtonData = new PushButtonData(
                "Store Graphics Elements",
                "Store Graphics Elements",
                AssemblyPath,
                "RVTFabExchange.StoreGraphicsElementsCmd");
            graphicsStoreButtonData.Image = getBitmapSource("RVTFabExchange.Resources.graphic.ico");
            graphicsStoreButtonData.ToolTip = "Stores currently selected elements to be exported as graphics.";

            PushButtonData graphicsDisplayButtonData = new PushButtonData(
                "Display Graphics Selection",
                "Display Graphics Selection",
                AssemblyPath,
                "RVTFabExchange.DispalyGraphicsElementsCmd");
            graphicsDisplayButtonData.Image = getBitmapSource("RVTFabExchange.Resources.display.ico");
            graphicsDisplayButtonData.ToolTip = "Highlights currently stored graphics elements.";

            PushButtonData graphicsClearButtonData = new PushButtonData(
                "Clear Graphics Selection",
                "Clear Graphics Selection",
                AssemblyPath,
                "RVTFabExchange.ClearGraphicsElementsCmd");
            graphicsClearButtonData.Image = getBitmapSource("RVTFabExchange.Resources.clear.ico");
            graphicsClearButtonData.ToolTip = "Clears currently stored graphics elements.";

            IList<RibbonItem> graphicsItems = panel.AddStackedItems(
                graphicsStoreButtonData,
                graphicsDisplayButtonData,
                graphicsClearButtonData);
            GraphicsDisplayButton = graphicsItems[1];
            GraphicsClearButton = graphicsItems[2];

            panel.AddSeparator();

            PushButtonData exportButton = new PushButtonData(
                "Out",
                "Out",
                AssemblyPath,
                "RVTFabExchange.ExportCmd");
            exportButton.LargeImage = getBitmapSource("RVTFabExchange.Resources.export.ico");
            // AddItem returns the RibbonItem, so the tooltip for these two buttons is set on the
            // item rather than on the PushButtonData.
            ExportButton = panel.AddItem(exportButton);
            ExportButton.ToolTip = "Saves currently stored elements to RIF file format.";

            PushButtonData importButton = new PushButtonData(
                "In",
                "In",
                AssemblyPath,
                "RVTFabExchange.ImportCmd");
            importButton.LargeImage = getBitmapSource("RVTFabExchange.Resources.import.ico");
            ImportButton = panel.AddItem(importButton);
            ImportButton.ToolTip = "Reads a RIF file and creates its elements in the current document.";

            // After this block only the two store buttons and In are enabled. Out and every
            // display and clear button start greyed out.
            ExportButton.Enabled = false;
            GraphicsDisplayButton.Enabled = false;
            GraphicsClearButton.Enabled = false;
            DesignLineDisplayButton.Enabled = false;
            DesignLineClearButton.Enabled = false;
        }


        #region Read & Save User Setting for NAS - Test Enviroment

        /// <summary>
        /// Gets the current Settings
        /// </summary>
        private static void GetSettings()
        {
            // Only copies the stored values. Constants.MoveAwayVector is not updated here; only
            // SetSettings updates it.
            TempX = Properties.Settings.Default.TempX;
            TempY = Properties.Settings.Default.TempY;
        }

        /// <summary>
        /// Sets the current Settings
        /// </summary>
        public static void SetSettings()
        {
            Properties.Settings.Default.TempX = TempX;
            Properties.Settings.Default.TempY = TempY;

            // Keeps the move vector in step with the values being saved. For example, TempX = 5
            // and TempY = -2 give (5, -2, 0).
            Constants.MoveAwayVector = new XYZ(TempX, TempY, 0);

            // Save writes the user settings to disk. Without it the values are lost when Revit
            // closes.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Last used BIX file
        /// </summary>
        /// <param name="fileName"></param>
        public static void SetLastUsedBIXFile(string fileName)
        {
            // Saves only when the path has changed, so the user config file is not written again
            // for a repeated path. The comparison is an exact string comparison, so the same path
            // in different letter case counts as a change and is saved.
            if (fileName != Properties.Settings.Default.LastBIXFile)
            {
                Properties.Settings.Default.LastBIXFile = fileName;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Last used RIF file
        /// </summary>
        /// <param name="fileName"></param>
        public static void SetLastUsedRIFFile(string fileName)
        {
            if (fileName != Properties.Settings.Default.LastRIFFile)
            {
                Properties.Settings.Default.LastRIFFile = fileName;
                Properties.Settings.Default.Save();
            }
        }
        
        #region Import Inch options
        /// <summary>
        /// get import inch value
        /// </summary>
        /// <returns></returns>
        public static bool GetImportInchValues()
        {
            return Properties.Settings.Default.ImportInchValues;
        }

        /// <summary>
        /// Set Import Inch Value
        /// </summary>
        /// <param name="importInchValues"></param>
        public static void SetImportInchValues(bool importInchValues)
        {
            // Same as the file setters: the settings are saved only when the flag actually
            // changes.
            if (importInchValues != Properties.Settings.Default.ImportInchValues)
            {
                Properties.Settings.Default.ImportInchValues = importInchValues;
                Properties.Settings.Default.Save();
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// GetLibraryPaths maps library names to folder paths. The first entry whose name does not
        /// contain "Detail" (case-sensitive) is returned. For example, {"Detail Library": a,
        /// "Imperial Library": b} gives b.
        /// </summary>
        public static string FamilyLibraryPath()
        {
            var ccLibraryPaths = UiControlledApplication.ControlledApplication.GetLibraryPaths();
            foreach (var lp in ccLibraryPaths)
            {
                if (!lp.Key.Contains("Detail"))
                {
                    return lp.Value;
                }
            }

            // Reached only when every name contains "Detail". The first entry's path is returned,
            // and First throws InvalidOperationException if the map is empty.
            return ccLibraryPaths.First().Value;
        }

        #region Import Plugin Expiry Code

        /// <summary>
        ///     Checks if the import plugin has expired
        /// </summary>
        /// <returns></returns>
        private static bool checkImportPluginExpiry()
        {
            bool isExpiredVal = false;
            bool isExpiredDateVal = false;
            var key = checkRegKey(
                @"Software\Autodesk\Fabrication 2013\FABmep");

            //check if the values that have been inputted into the registry key correspond to the expired values 
            isExpiredVal = checkExpiredKey(key, 1, "Import Plugin");
            if (!isExpiredVal)
            {
                //check if the time of the user's computer is exceeeds the expiry date
                isExpiredDateVal = checkExpiredDate(key);

                if (isExpiredDateVal)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        ///     Check the registry key for Fabmep
        /// </summary>
        /// <param name="keyName">The name of the key</param>
        /// <returns></returns>
        private static RegistryKey checkRegKey(string keyName)
        {
            var key = Registry.CurrentUser.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            var value = key.GetValue("Import Plugin");
            if (value == null)
            {
                key.SetValue("Import Plugin", 0, RegistryValueKind.DWord);
            }

            return key;
        }

        /// <summary>
        ///     Check if the key's value equates to the expired value
        /// </summary>
        /// <param name="key">The key containing expiry values</param>
        /// <param name="expiredVal">The current expired value val</param>
        /// <param name="name">The name of the key to reference</param>
        /// <returns></returns>
        private static bool checkExpiredKey(RegistryKey key, int expiredVal, string name)
        {
            bool isExpired = false;
            var value = (int) key.GetValue(name);
            if (value == expiredVal)
            {
                isExpired = true;
            }
            return isExpired;
        }

        /// <summary>
        ///     Check if the System time is equal or greater than the expiry date
        /// </summary>
        /// <param name="key">The key containing expiry values</param>
        /// <returns></returns>
        private static bool checkExpiredDate(RegistryKey key)
        {
            bool isExpiredDateVal = false;
            var expiredDateVal = new DateTime(2013, 3, 31);
            var trialDateVal = new DateTime(DateTime.Now.Year, DateTime.Now.Month,
                                   DateTime.Now.Day);

            //Expired then set key in Registry and return
            if (trialDateVal >= expiredDateVal)
            {
                key.SetValue("Import Plugin", 1, RegistryValueKind.DWord);
                isExpiredDateVal = true;
            }

            return isExpiredDateVal;
        }
        #endregion
    }
}
