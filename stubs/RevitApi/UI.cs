// Stand-in for Autodesk.Revit.UI and Autodesk.Revit.Attributes (Revit is a host program and is not
// rebuilt here). Ribbon items are kept in lists, dialogs print to the console, and an external event
// queues its handler until the host runs pending events, as Revit does when it is idle.
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public enum Result { Cancelled = 1, Succeeded = 0, Failed = -1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }

    public class ElementSet : List<Element> { }

    public class ExternalCommandData { public UIApplication Application { get; set; } }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public sealed class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        public bool IsPending { get { lock (Raised) return Raised.Contains(this); } }
        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            lock (Raised)
            {
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
            }
            return ExternalEventRequest.Accepted;
        }
        public void Dispose() { _disposed = true; lock (Raised) Raised.Remove(this); }

        /// <summary>The host's idle time: runs every raised handler once; returns how many ran.</summary>
        public static int RunPending(UIApplication app)
        {
            List<ExternalEvent> now;
            lock (Raised) { now = new List<ExternalEvent>(Raised); Raised.Clear(); }
            foreach (var e in now) e._handler.Execute(app);
            return now.Count;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; }
        public Document Document { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public View ActiveGraphicalView => Document.ActiveView;
        /// <summary>
        /// The view changes at once in this stub, while Revit only queues the request and switches
        /// views after the current API call returns.
        /// </summary>
        public void RequestViewChange(View view) { Document.ActiveView = view; }
        /// <summary>
        /// Does nothing here; Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public class UIApplication
    {
        private readonly Dictionary<Guid, DockablePane> _panes = new();
        public UIApplication(Autodesk.Revit.ApplicationServices.Application app) { Application = app; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public List<PostableCommand> Posted { get; } = new();
        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (!_panes.TryGetValue(id.Guid, out var pane)) _panes[id.Guid] = pane = new DockablePane(id);
            return pane;
        }
        /// <summary>Opens a file as the active document; the stand-in's files hold no model, so it opens empty.</summary>
        public UIDocument OpenAndActivateDocument(string path) =>
            ActiveUIDocument = new UIDocument(new Document(System.IO.Path.GetFileNameWithoutExtension(path)) { PathName = path });
        /// <summary>
        /// The command id is ignored: posting counts as possible whenever a document is active,
        /// while Revit also checks the command itself.
        /// </summary>
        public bool CanPostCommand(RevitCommandId id) => ActiveUIDocument != null;
        /// <summary>
        /// The command is only recorded in Posted and never runs, while Revit runs a posted command
        /// once control goes back to it.
        /// </summary>
        public void PostCommand(RevitCommandId id) => Posted.Add(id.Command);
    }

    /// <summary>
    /// Just three commands exist in this stub, against the long list in Revit's enum.
    /// </summary>
    public enum PostableCommand { Undo, Redo, Save }
    public class RevitCommandId
    {
        private RevitCommandId(PostableCommand c) { Command = c; }
        public PostableCommand Command { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand c) => new(c);
    }

    public class DockablePaneId { public DockablePaneId(Guid guid) { Guid = guid; } public Guid Guid { get; } }
    public enum DockPosition { Floating, Left, Right, Top, Bottom, Tabbed }
    public class DockablePaneState { public DockPosition DockPosition { get; set; } public ElementId TabBehind { get; set; } public System.Windows.Rect FloatingRectangle { get; set; } public int MinimumWidth { get; set; } public int MinimumHeight { get; set; } }
    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
        public bool VisibleByDefault { get; set; }
    }
    public interface IDockablePaneProvider { void SetupDockablePane(DockablePaneProviderData data); }
    public class DockablePane
    {
        private bool _shown;
        public DockablePane(DockablePaneId id) { Id = id; }
        public DockablePaneId Id { get; }
        public bool IsShown() => _shown;
        public void Show() { _shown = true; }
        public void Hide() { _shown = false; }
    }

    public class RibbonItem { public string Name { get; set; } public string ItemText { get; set; } public string ToolTip { get; set; } public bool Enabled { get; set; } = true; }
    public class PushButton : RibbonItem { public string ClassName { get; set; } }
    public class ButtonData
    {
        public ButtonData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }
    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }
    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new();
        public RibbonItem AddItem(ButtonData data)
        {
            // The button's images are dropped and only name, text, tooltip and class name are
            // copied; for a PushButtonData the item is a PushButton, otherwise a plain RibbonItem.
            var item = data is PushButtonData p ? new PushButton { Name = p.Name, ItemText = p.Text, ToolTip = p.ToolTip, ClassName = p.ClassName } : new RibbonItem { Name = data.Name, ItemText = data.Text };
            Items.Add(item);
            return item;
        }
        /// <summary>
        /// Adds nothing here; Revit puts a separator between the panel's items.
        /// </summary>
        public void AddSeparator() { }
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication app) { ControlledApplication = app; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public Dictionary<string, List<RibbonPanel>> Tabs { get; } = new();
        public Dictionary<Guid, (string Title, IDockablePaneProvider Provider)> Panes { get; } = new();
        public void CreateRibbonTab(string name) { if (Tabs.ContainsKey(name)) throw new ArgumentException("Tab exists: " + name); Tabs[name] = new(); }
        public RibbonPanel CreateRibbonPanel(string tab, string name) { var p = new RibbonPanel(name); Tabs[tab].Add(p); return p; }
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => Panes[id.Guid] = (title, provider);
    }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Close = 8, Yes = 6, No = 7, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        /// <summary>What the next dialog answers; a stand-in has no user to click.</summary>
        public static TaskDialogResult NextAnswer { get; set; } = TaskDialogResult.Close;
        /// <summary>
        /// Each link is printed when it is added instead of being shown inside the dialog, as Revit
        /// does.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string text, string detail) => Console.WriteLine($"[TaskDialog link {id}] {text}: {detail}");
        /// <summary>
        /// Show does not wait for a user: it prints the title and text, returns the preset
        /// NextAnswer and puts Close back, so one preset answers one dialog only; Revit blocks
        /// until the user picks an answer.
        /// </summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine($"[TaskDialog {Title}] {MainInstruction} {MainContent}".TrimEnd());
            var answer = NextAnswer;
            NextAnswer = TaskDialogResult.Close;
            return answer;
        }
        public static TaskDialogResult Show(string title, string content) => new TaskDialog(title) { MainContent = content }.Show();
    }
}
