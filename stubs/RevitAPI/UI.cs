// Stand-in for the host program's API (user interface: commands, documents shown, selection,
// ribbon, task dialogs), written so that the add-in can run without the host.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; private set; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; private set; }

        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        private readonly Autodesk.Revit.UI.Selection.Selection selection = new Autodesk.Revit.UI.Selection.Selection();

        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }

        public Autodesk.Revit.UI.Selection.Selection Selection { get { return selection; } }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication;
        }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; private set; }

        /// <summary>
        /// A panel name already in use is accepted here and gives a second panel of that name,
        /// unlike Revit, which throws when the name is taken.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            RibbonPanel panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels()
        {
            return new List<RibbonPanel>(panels);
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = RibbonItem.Create(itemData);
            items.Add(item);
            return item;
        }

        /// <summary>
        /// The items come back in the order passed.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
        {
            List<RibbonItem> stacked = new List<RibbonItem>();
            foreach (RibbonItemData itemData in new RibbonItemData[] { item1, item2, item3 })
            {
                stacked.Add(AddItem(itemData));
            }
            return stacked;
        }

        /// <summary>
        /// A separator only draws a line between items; it is not an item.
        /// </summary>
        public void AddSeparator()
        {
        }

        public IList<RibbonItem> GetItems()
        {
            return items.AsReadOnly();
        }
    }

    // The stand-in draws no ribbon, so tool tips and images are not kept.
    public abstract class RibbonItemData
    {
        internal RibbonItemData()
        {
        }

        public string Text { get; set; }
        public string ToolTip { set { } }
    }

    public abstract class ButtonData : RibbonItemData
    {
        internal ButtonData(string text)
        {
            Text = text;
        }

        public ImageSource Image { set { } }
        public ImageSource LargeImage { set { } }
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>
        /// The name argument is dropped here, so items keep only their text, unlike Revit, where it
        /// becomes the item's Name and must be unique within the panel.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData itemData)
        {
            ItemText = itemData.Text;
            Enabled = true;
        }

        internal static RibbonItem Create(RibbonItemData itemData)
        {
            PushButtonData pushButtonData = itemData as PushButtonData;
            if (pushButtonData != null)
            {
                return new PushButton(pushButtonData);
            }
            return new RibbonItem(itemData);
        }

        public string ItemText { get; set; }
        public string ToolTip { set { } }
        public bool Enabled { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
            : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; private set; }
        public string ClassName { get; private set; }
    }

    public enum TaskDialogResult
    {
        Close
    }

    public class TaskDialog
    {
        /// <summary>
        /// Nobody can press a button here: the title and text go to the console and the dialog
        /// counts as closed.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly ElementSet elements = new ElementSet();

        internal Selection()
        {
        }

        /// <summary>
        /// The selected elements; Clear and Insert on this set change the selection.
        /// </summary>
        public ElementSet Elements { get { return elements; } }
    }
}
