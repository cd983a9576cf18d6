// The host's part for the example run: starts the add-in that RVTFabExchange.addin names inside
// the host API stand-in, then runs ribbon commands typed on stdin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;
using ControlledApplication = Autodesk.Revit.ApplicationServices.ControlledApplication;

namespace Host
{
    /// <summary>
    /// Sets up a project document and the add-in, then reads one command per stdin line until
    /// "quit" or end of input.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The Windows Forms dialogs that commands open need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string exeDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
            // The first argument overrides the manifest path; making it absolute makes the
            // assembly path resolved from its directory absolute too.
            string manifest = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(exeDir, "RVTFabExchange.addin"));
            string families = Path.Combine(exeDir, "families");

            RevitApplication app = new RevitApplication();
            Document doc = app.NewProjectDocument("Default.rte");
            UIApplication uiApp = new UIApplication(app);
            // Commands read the document through ActiveUIDocument, so this must be set before the
            // first click.
            uiApp.ActiveUIDocument = new UIDocument(doc);
            // A families folder beside the executable is handed to the controlled application;
            // without one, it gets none.
            UIControlledApplication uiControlled = new UIControlledApplication(
                Directory.Exists(families) ? new ControlledApplication(families) : new ControlledApplication());

            // The manifest names the add-in's assembly (relative to the manifest) and its application class.
            XmlDocument xml = new XmlDocument();
            xml.Load(manifest);
            // Only the first AddIn of Type Application is used; with none, addIn is null and the
            // next line throws outside the loop's try, ending the run.
            XmlNode addIn = xml.SelectSingleNode("/RevitAddIns/AddIn[@Type='Application']");
            string assemblyPath = Path.Combine(Path.GetDirectoryName(manifest), addIn["Assembly"].InnerText.Trim());
            // Passing true makes a missing class throw instead of returning null.
            Type appType = Assembly.LoadFrom(assemblyPath).GetType(addIn["FullClassName"].InnerText.Trim(), true);
            IExternalApplication addInApp = (IExternalApplication)Activator.CreateInstance(appType);
            Console.WriteLine("OnStartup: " + addInApp.OnStartup(uiControlled));

            // As in the host, an exception in a dialog's event handler is reported and the dialog
            // stays open; left to Mono, it would end the message loop and take this window with it.
            System.Windows.Forms.Application.ThreadException += (sender, e) => Console.WriteLine("exception: " + e.Exception);

            // Under Mono the process has no main window handle, so the add-in gets this window's.
            Form mainWindow = new Form();
            mainWindow.Text = "Host";
            mainWindow.Show();
            // The add-in's application class must expose a static Revit_hWnd property, hence the
            // null target.
            appType.GetProperty("Revit_hWnd").SetValue(null, mainWindow.Handle, null);
            // Lets the window handle its pending messages so it is shown before ReadLine blocks.
            System.Windows.Forms.Application.DoEvents();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // "  click   Import  " splits into "click" and "Import"; runs of spaces leave no
                // empty words.
                string[] words = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "quit")
                {
                    break;
                }
                try
                {
                    if (words[0] == "ribbon")
                    {
                        ListRibbon(uiControlled);
                    }
                    else if (words[0] == "click" && words.Length > 1)
                    {
                        // Takes the rest of the trimmed line rather than the split words, so
                        // button text with several words keeps its inner spaces: "click Import
                        // RIF" gives "Import RIF".
                        Click(uiControlled, uiApp, line.Trim().Substring(5).Trim());
                    }
                    else if (words[0] == "elements")
                    {
                        ListElements(doc);
                    }
                    else if (words[0] == "select" && words.Length > 1)
                    {
                        Select(uiApp.ActiveUIDocument, words.Skip(1).ToArray());
                    }
                    else
                    {
                        Console.WriteLine("commands: ribbon | click TEXT | elements | select all | select ID ... | quit");
                    }
                }
                catch (Exception ex)
                {
                    // A command's exception is printed and the loop goes on with the next line.
                    Console.WriteLine("exception: " + ex);
                }
                // Processes messages left by the command, such as closed dialogs, before the next
                // line is read.
                System.Windows.Forms.Application.DoEvents();
            }

            // Reached only on "quit" or end of input, not after an exception during startup.
            addInApp.OnShutdown(uiControlled);
            mainWindow.Close();
            return 0;
        }

        static IEnumerable<PushButton> Buttons(UIControlledApplication uiControlled)
        {
            return uiControlled.GetRibbonPanels().SelectMany(panel => panel.GetItems()).OfType<PushButton>();
        }

        static void ListRibbon(UIControlledApplication uiControlled)
        {
            foreach (RibbonPanel panel in uiControlled.GetRibbonPanels())
            {
                Console.WriteLine("panel " + panel.Name);
                foreach (PushButton button in panel.GetItems().OfType<PushButton>())
                {
                    Console.WriteLine("  " + button.ItemText + " | " + button.ClassName + " | " + (button.Enabled ? "enabled" : "disabled"));
                }
            }
        }

        // Runs the button's command as the host does: a new instance of its class for every click.
        static void Click(UIControlledApplication uiControlled, UIApplication uiApp, string text)
        {
            // The first button whose text matches exactly, case included.
            PushButton button = Buttons(uiControlled).FirstOrDefault(b => b.ItemText == text);
            if (button == null || !button.Enabled)
            {
                Console.WriteLine(button == null ? "no button " + text : text + " is disabled");
                return;
            }
            Type commandType = Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, true);
            IExternalCommand command = (IExternalCommand)Activator.CreateInstance(commandType);
            string message = "";
            // message starts empty and is printed in parentheses only if the command sets it, as
            // in "Import: Failed (reason)".
            Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            Console.WriteLine(text + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
        }

        static IEnumerable<Element> ModelElements(Document doc)
        {
            // Only MEP curves and family instances; the two collections are merged and ordered by
            // integer id so output order is stable.
            return new FilteredElementCollector(doc).OfClass(typeof(MEPCurve)).Cast<Element>()
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<Element>())
                .OrderBy(e => e.Id.IntegerValue);
        }

        static void ListElements(Document doc)
        {
            foreach (Element element in ModelElements(doc))
            {
                Element type = doc.GetElement(element.GetTypeId());
                MEPCurve curve = element as MEPCurve;
                FamilyInstance instance = element as FamilyInstance;
                Level level = curve != null ? curve.ReferenceLevel : (instance != null ? instance.Level : null);
                // A family instance without an MEP model lists no connector origins.
                ConnectorManager connectors = curve != null ? curve.ConnectorManager
                    : (instance != null && instance.MEPModel != null ? instance.MEPModel.ConnectorManager : null);
                string origins = "";
                if (connectors != null)
                {
                    foreach (Connector connector in connectors.Connectors)
                    {
                        origins += " " + Format(connector.Origin);
                    }
                }
                // Prints "id ClassName | type | level |" followed by each connector origin;
                // missing type or level leaves its field empty.
                Console.WriteLine(element.Id.IntegerValue + " " + element.GetType().Name + " | " + (type == null ? "" : type.Name)
                    + " | " + (level == null ? "" : level.Name) + " |" + origins);
            }
        }

        static string Format(XYZ p)
        {
            // Invariant culture and at most three decimals with trailing zeros dropped: (1.23456,
            // 0, 2.5) prints "(1.235, 0, 2.5)".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);
        }

        static void Select(UIDocument uiDoc, string[] ids)
        {
            ElementSet selection = uiDoc.Selection.Elements;
            // The selection is replaced, not extended.
            selection.Clear();
            // "all" counts only as the first word; otherwise every word is parsed as an integer id
            // when the loop runs, after the clear, so a non-number throws FormatException with the
            // selection already cleared.
            IEnumerable<Element> elements = ids[0] == "all"
                ? ModelElements(uiDoc.Document)
                : ids.Select(id => uiDoc.Document.GetElement(new ElementId(int.Parse(id))));
            // Ids with no element come back null and are skipped.
            foreach (Element element in elements.Where(e => e != null))
            {
                selection.Insert(element);
            }
            Console.WriteLine(selection.Size + " selected");
        }
    }
}
