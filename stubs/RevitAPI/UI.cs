// Stand-in for Revit's UI API (RevitAPIUI.dll), namespaces Autodesk.Revit.UI, .UI.Events and
// .UI.Selection: only the types and members the SolraZo add-in calls, written from those calls. It is
// plain and in memory: the application, document, selection and ribbon hold what a test or example
// sets; a dialog is written to the console; a pick answers with the picks that were set.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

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
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get; set; }
    }

    /// <summary>What an add-in sees of Revit at startup: its ribbon panels and the theme event.</summary>
    public class UIControlledApplication
    {
        public IList<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        // Revit raises it when the user switches theme; nothing switches themes here.
#pragma warning disable CS0067
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;
#pragma warning restore CS0067
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name) => Name = name;
        public string Name { get; }
        public IList<RibbonItem> Items { get; } = new List<RibbonItem>();
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = new PushButton((PushButtonData)itemData);
            Items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) => Name = name;
        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public abstract class RibbonItem
    {
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => ContextualHelp = contextualHelp;
    }

    /// <summary>A ribbon button. The images are WPF image sources in Revit; here they are held as objects.</summary>
    public class PushButton : RibbonItem
    {
        public PushButton(PushButtonData data) => Data = data;
        public PushButtonData Data { get; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public enum ContextualHelpType { Url }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    public enum UITheme { Light, Dark }

    public enum TaskDialogResult { Close }

    public static class TaskDialog
    {
        /// <summary>Writes the dialog to the console; nobody is there to click it.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"{title}: {mainInstruction}");
            return TaskDialogResult.Close;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ThemeChangedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>The selected ids, and the picks the user would make (null: the user cancels).</summary>
    public class Selection
    {
        private readonly Document document;
        private List<ElementId> ids = new();
        public Selection(Document document) => this.document = document;
        public IList<ElementId> Picks { get; set; }

        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt,
            IList<Reference> pPreSelected)
        {
            if (Picks is null) throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
            return Picks.Select(document.GetElement).Where(e => e is not null && selectionFilter.AllowElement(e))
                .Select(e => new Reference(e)).ToList();
        }
    }
}
