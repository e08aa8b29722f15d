// Stand-in for Revit's API (the host: Application, events, UIApplication/UIDocument, selection, ribbon, external events and commands, TaskDialog), written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable
    {
        internal List<Element> Items = new List<Element>();
        public void Insert(Element e) => Items.Add(e);
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Contains(Element e) => Items.Contains(e);
        public void Clear() => Items.Clear();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}
namespace Autodesk.Revit.DB.Events
{
    /// <summary>
    /// Cancellable is always false here, so no handler can cancel an event. In Revit, pre-events
    /// such as DocumentClosing are cancellable.
    /// </summary>
    public class RevitAPIEventArgs : EventArgs { public bool Cancellable => false; }
    /// <summary>
    /// Status is always Succeeded here, even for an operation that failed or was cancelled.
    /// </summary>
    public class RevitAPIPostDocEventArgs : RevitAPIEventArgs { internal RevitAPIPostDocEventArgs(Document d) { Document = d; } public Document Document { get; } public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded; }
    public class RevitAPIPreDocEventArgs : RevitAPIEventArgs { internal RevitAPIPreDocEventArgs(Document d) { Document = d; } public Document Document { get; } }
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs { internal DocumentOpenedEventArgs(Document d) : base(d) { } }
    public class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs { internal DocumentCreatedEventArgs(Document d) : base(d) { } }
    public class DocumentSavedEventArgs : RevitAPIPostDocEventArgs { internal DocumentSavedEventArgs(Document d) : base(d) { } }
    public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs { internal DocumentSynchronizedWithCentralEventArgs(Document d) : base(d) { } }
    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs { internal DocumentClosingEventArgs(Document d) : base(d) { } }
    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        readonly Document _d; readonly ICollection<ElementId> _a, _m, _x; readonly string _name;
        internal DocumentChangedEventArgs(Document d, ICollection<ElementId> a, ICollection<ElementId> m, ICollection<ElementId> x, string name) { _d = d; _a = a; _m = m; _x = x; _name = name ?? ""; }
        public Document GetDocument() => _d;
        public ICollection<ElementId> GetAddedElementIds() => _a.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _m.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _x.ToList();
        public ICollection<string> GetTransactionNames() => new List<string> { _name };
        /// <summary>
        /// Operation is always TransactionCommitted here, and only one transaction name is ever
        /// reported. Revit also raises DocumentChanged for undo and redo, with the matching value
        /// and possibly several names.
        /// </summary>
        public UndoOperation Operation => UndoOperation.TransactionCommitted;
    }
    public enum UndoOperation { TransactionCommitted = 0, TransactionUndone = 1, TransactionRedone = 2, TransactionGroupRolledBack = 3 }
}
namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { English_USA = 0, Spanish = 11, Unknown = -1 }
    public class ControlledApplication
    {
        internal readonly Application App;
        internal ControlledApplication(Application app) { App = app; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => App.DocumentOpened += value; remove => App.DocumentOpened -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => App.DocumentClosing += value; remove => App.DocumentClosing -= value; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => App.DocumentChanged += value; remove => App.DocumentChanged -= value; }
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved { add => App.DocumentSaved += value; remove => App.DocumentSaved -= value; }
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral { add => App.DocumentSynchronizedWithCentral += value; remove => App.DocumentSynchronizedWithCentral -= value; }
        public string VersionNumber => App.VersionNumber;
        public string VersionName => App.VersionName;
        public LanguageType Language => App.Language;
    }
    public class Application
    {
        internal readonly List<Document> Documents_ = new List<Document>();
        public Application() { Create = new Autodesk.Revit.Creation.Application(); }
        public Autodesk.Revit.Creation.Application Create { get; }
        public string VersionNumber => "2026";
        public string VersionName => "Autodesk Revit 2026";
        public string VersionBuild => "26.0.0.0";
        public string SubVersionNumber => "2026.0";
        public string Username { get; set; } = Environment.UserName;
        /// <summary>
        /// These are fixed values: the version strings never change and Language is always Spanish.
        /// Revit reports the running build and its interface language.
        /// </summary>
        public LanguageType Language => LanguageType.Spanish;
        public double ShortCurveTolerance => 1.0 / 256 / 12;
        public string SharedParametersFilename { get; set; } = "";
        public DocumentSet Documents => new DocumentSet { Items = Documents_.ToList() };
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        internal void RaiseDocumentChanged(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
        internal void RaiseDocumentOpened(Document d) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d));
        internal void RaiseDocumentClosing(Document d) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(d));
        internal void RaiseDocumentSaved(Document d) => DocumentSaved?.Invoke(this, new DocumentSavedEventArgs(d));
        internal void RaiseDocumentSynchronizedWithCentral(Document d) => DocumentSynchronizedWithCentral?.Invoke(this, new DocumentSynchronizedWithCentralEventArgs(d));
        /// <summary>
        /// This does nothing here; Revit writes the text into the session journal.
        /// </summary>
        public void WriteJournalComment(string comment, bool timeStamp) { }
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return DefinitionFile.Read(SharedParametersFilename);
        }
        public Document OpenDocumentFile(string path)
        {
            var d = ModelFile.Read(this, path);
            Documents_.Add(d);
            RaiseDocumentOpened(d);
            return d;
        }
        public Document NewProjectDocument(string templatePath)
        {
            // templatePath is ignored and DocumentCreated is never raised. Revit loads the
            // template, failing if it is missing, and raises DocumentCreated for the new document.
            var d = new Document(this, false) { Title = "Proyecto" + (Documents_.Count + 1) };
            d.Loading = true; ModelFile.Defaults(d); d.Loading = false;
            Documents_.Add(d);
            return d;
        }
        public Document NewFamilyDocument(string templatePath)
        {
            // The template is parsed as JSON with category and placement keys, after a guess from
            // words in the file name. Revit reads a real family template instead, and it raises
            // DocumentCreated, which this code does not.
            if (string.IsNullOrEmpty(templatePath) || !File.Exists(templatePath)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The family template file does not exist: " + templatePath);
            var name = Path.GetFileNameWithoutExtension(templatePath).ToLowerInvariant();
            long cat = name.Contains("detalle") || name.Contains("detail") ? (long)BuiltInCategory.OST_DetailComponents
                : name.Contains("cajet") || name.Contains("title") ? (long)BuiltInCategory.OST_TitleBlocks
                : name.Contains("mobiliario") || name.Contains("furniture") ? (long)BuiltInCategory.OST_Furniture
                : name.Contains("armaz") || name.Contains("framing") ? (long)BuiltInCategory.OST_StructuralFraming
                : name.Contains("pilar") || name.Contains("column") ? (long)BuiltInCategory.OST_StructuralColumns
                : name.Contains("anotaci") || name.Contains("annotation") || name.Contains("etiqueta") || name.Contains("tag") ? (long)BuiltInCategory.OST_GenericAnnotation
                : (long)BuiltInCategory.OST_GenericModel;
            var placement = cat == (long)BuiltInCategory.OST_DetailComponents || cat == (long)BuiltInCategory.OST_TitleBlocks || cat == (long)BuiltInCategory.OST_GenericAnnotation ? FamilyPlacementType.ViewBased : FamilyPlacementType.OneLevelBased;
            try
            {
                var t = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(templatePath));
                if (t["category"] != null) cat = (long)t["category"];
                if (t["placement"] != null) Enum.TryParse((string)t["placement"], out placement);
            }
            catch (Newtonsoft.Json.JsonException) { }
            var d = NewFamilyDocumentFor(cat, placement);
            Documents_.Add(d);
            return d;
        }
        internal Document NewFamilyDocumentFor(long cat, FamilyPlacementType placement)
        {
            var d = new Document(this, true) { Title = "Familia" + (Documents_.Count(x => x.IsFamilyDocument) + 1) };
            d.Loading = true;
            d.OwnerFamilyV = d.AddElement(new Family { NameV = "", CatIdV = cat, PlacementV = placement });
            var lvl = d.AddElement(new Level { NameV = d.Spanish ? "Nivel de referencia" : "Ref. Level", CatIdV = (long)BuiltInCategory.OST_Levels });
            var v = d.AddElement(new ViewPlan { NameV = d.Spanish ? "Nivel de referencia" : "Ref. Level", TypeV = ViewType.FloorPlan, LevelIdV = lvl.Id });
            d.ActiveViewId = v.Id;
            d.Loading = false;
            return d;
        }
    }
    public class DocumentSet : IEnumerable
    {
        internal List<Document> Items = new List<Document>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}
namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
        internal ViewActivatedEventArgs(Document d, View cur, View prev) { Document = d; CurrentActiveView = cur; PreviousActiveView = prev; }
        public Document Document { get; }
        public View CurrentActiveView { get; }
        public View PreviousActiveView { get; }
    }
    /// <summary>
    /// This does nothing here; in Revit it asks for the next Idling event to come without the usual
    /// delay.
    /// </summary>
    public class IdlingEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs { public void SetRaiseWithoutDelay() { } }
}
namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        internal List<ElementId> Ids = new List<ElementId>(); internal Document Doc;
        public ICollection<ElementId> GetElementIds() => Ids.Where(i => Doc?.GetElement(i) != null).ToList();
        public void SetElementIds(ICollection<ElementId> ids) { if (ids == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds"); Ids = ids.Where(i => i != null).Distinct().ToList(); }
        /// <summary>
        /// Every pick fails at once with a cancel exception, as if the user had pressed Escape,
        /// because no prompt is ever shown.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType t, string prompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException("No hay interfaz para seleccionar.");
        public Reference PickObject(ObjectType t, string prompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException("No hay interfaz para seleccionar.");
        public XYZ PickPoint(string prompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException("No hay interfaz para seleccionar.");
    }
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }
}
namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : InvalidOperationException { public OperationCanceledException(string m) : base(m) { } }
}
namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }
    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
        public Autodesk.Revit.DB.View View => Application.ActiveUIDocument?.ActiveView;
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    public class UIApplication
    {
        internal UIDocument Active;
        public UIApplication(Autodesk.Revit.ApplicationServices.Application app) { Application = app; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument => Active != null && !Active.Document.Closed ? Active : null;
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<Events.IdlingEventArgs> Idling;
        public UIDocument OpenAndActivateDocument(string path)
        {
            var prevView = ActiveUIDocument?.ActiveView;
            var doc = Application.OpenDocumentFile(path);
            Active = new UIDocument(doc) { App = this };
            if (doc.ActiveView == null) doc.ActiveViewId = doc.Elements.OfType<View>().FirstOrDefault(v => v.Graphical)?.Id ?? ElementId.InvalidElementId;
            RaiseViewActivated(doc, doc.ActiveView, prevView);
            return Active;
        }
        internal void RaiseViewActivated(Document d, View cur, View prev) => ViewActivated?.Invoke(this, new Events.ViewActivatedEventArgs(d, cur, prev));
        internal void RaiseIdling() => Idling?.Invoke(this, new Events.IdlingEventArgs());
        /// <summary>
        /// A panel created without a tab name goes to a tab named "Complementos", where Revit uses
        /// its Add-Ins tab.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Complementos", panelName);
        public RibbonPanel CreateRibbonPanel(string tab, string panelName) => Ribbon.Panel(tab, panelName);
        public void CreateRibbonTab(string tab) => Ribbon.Tab(tab);
    }
    public class UIDocument
    {
        internal UIApplication App;
        public UIDocument(Document doc) { Document = doc; Selection = new Selection.Selection { Doc = doc, Ids = doc.InitialSelection.ToList() }; }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Doc != Document || !value.IsValidObject) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a view of this document.");
                if (value.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("A view template cannot be activated.");
                var prev = Document.ActiveView; Document.ActiveViewId = value.Id;
                if (prev?.Id != value.Id) App?.RaiseViewActivated(Document, value, prev);
            }
        }
        public View ActiveGraphicalView => ActiveView;
        internal List<ElementId> Shown = new List<ElementId>();
        public void ShowElements(ElementId id) => ShowElements(new List<ElementId> { id });
        public void ShowElements(ICollection<ElementId> ids) { if (ids.Any(i => Document.GetElement(i) == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element does not exist."); Shown = ids.ToList(); }
        public void ShowElements(Element e) => ShowElements(e.Id);
        /// <summary>
        /// RefreshActiveView here, like ZoomToFit and ZoomAndCenterRectangle on UIView, does
        /// nothing.
        /// </summary>
        public void RefreshActiveView() { }
        /// <summary>
        /// This lists only the active view, where Revit lists every open view window of the
        /// document.
        /// </summary>
        public IList<UIView> GetOpenUIViews() => Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveViewId) };
        public bool SaveAndClose() { Document.Save(); return Document.Close(false); }
    }
    public class UIView { internal UIView(ElementId v) { ViewId = v; } public ElementId ViewId { get; } public void ZoomToFit() { } public void ZoomAndCenterRectangle(XYZ a, XYZ b) { } }

    public class UIControlledApplication
    {
        readonly UIApplication _ui;
        public UIControlledApplication(UIApplication uiApp) { _ui = uiApp; ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(uiApp.Application); }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated { add => _ui.ViewActivated += value; remove => _ui.ViewActivated -= value; }
        public event EventHandler<Events.IdlingEventArgs> Idling { add => _ui.Idling += value; remove => _ui.Idling -= value; }
        public void CreateRibbonTab(string tab) => Ribbon.Tab(tab);
        public RibbonPanel CreateRibbonPanel(string panelName) => Ribbon.Panel("Complementos", panelName);
        public RibbonPanel CreateRibbonPanel(string tab, string panelName) => Ribbon.Panel(tab, panelName);
        public List<RibbonPanel> GetRibbonPanels(string tab) => Ribbon.Panels.Where(p => p.Tab == tab).ToList();
        /// <summary>
        /// This is always empty; Revit gives the id of the add-in that is currently running.
        /// </summary>
        public string ActiveAddInId => "";
    }

    // The ribbon is kept in memory: tabs, panels and their buttons, so a host can list and run the commands.
    public static class Ribbon
    {
        static readonly object Lock = new object();
        internal static readonly List<string> Tabs = new List<string>();
        internal static readonly List<RibbonPanel> Panels = new List<RibbonPanel>();
        internal static void Tab(string t)
        {
            lock (Lock) { if (string.IsNullOrWhiteSpace(t)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty."); if (Tabs.Contains(t)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + t + "\" already exists."); Tabs.Add(t); }
        }
        internal static RibbonPanel Panel(string tab, string name)
        {
            lock (Lock)
            {
                if (tab != "Complementos" && !Tabs.Contains(tab)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + tab + "\" does not exist.");
                if (Panels.Any(p => p.Tab == tab && p.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel \"" + name + "\" already exists.");
                var p = new RibbonPanel { Tab = tab, Name = name }; Panels.Add(p); return p;
            }
        }
        public static IList<PushButton> GetButtons() { lock (Lock) return Panels.SelectMany(p => p.Items.OfType<PushButton>()).ToList(); }
        public static void Reset() { lock (Lock) { Tabs.Clear(); Panels.Clear(); } }
    }
    public class RibbonItemData { public RibbonItemData(string name) { Name = name; } public string Name { get; } public string ToolTip { get; set; } public string LongDescription { get; set; } }
    public class ButtonData : RibbonItemData { public ButtonData(string name, string text) : base(name) { Text = text; } public string Text { get; set; } public object Image { get; set; } public object LargeImage { get; set; } }
    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; } public string ClassName { get; set; } public string AvailabilityClassName { get; set; }
    }
    public class RibbonItem { public string Name { get; internal set; } public string ItemText { get; set; } public string ToolTip { get; set; } public bool Enabled { get; set; } = true; public bool Visible { get; set; } = true; }
    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; } public string ClassName { get; internal set; }
        // Runs the button's IExternalCommand as Revit does on a click.
        public Result Click(UIApplication app)
        {
            var asm = System.Reflection.Assembly.LoadFrom(AssemblyName);
            var cmd = (IExternalCommand)Activator.CreateInstance(asm.GetType(ClassName, true));
            string msg = ""; return cmd.Execute(new ExternalCommandData(app), ref msg, new ElementSet());
        }
    }
    public class RibbonPanel
    {
        internal readonly List<RibbonItem> Items = new List<RibbonItem>();
        public string Name { get; internal set; } public string Title { get => Name; set => Name = value; } public bool Enabled { get; set; } = true; public bool Visible { get; set; } = true;
        internal string Tab;
        public RibbonItem AddItem(RibbonItemData data)
        {
            if (Items.Any(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item named \"" + data.Name + "\" already exists in the panel.");
            RibbonItem item = data is PushButtonData p ? new PushButton { Name = p.Name, ItemText = p.Text, ToolTip = p.ToolTip, AssemblyName = p.AssemblyName, ClassName = p.ClassName } : new RibbonItem { Name = data.Name, ToolTip = data.ToolTip };
            Items.Add(item); return item;
        }
        public IList<RibbonItem> GetItems() => Items.ToList();
        /// <summary>
        /// This adds nothing here, so GetItems never lists separators.
        /// </summary>
        public void AddSeparator() { }
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }
    public class ExternalEvent : IDisposable
    {
        static readonly object Gate = new object();
        static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        readonly IExternalEventHandler _h; bool _disposed;
        ExternalEvent(IExternalEventHandler h) { _h = h; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler"));
        public bool IsPending { get { lock (Gate) return Raised.Contains(this); } }
        public ExternalEventRequest Raise()
        {
            lock (Gate)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this); Monitor.PulseAll(Gate);
                return ExternalEventRequest.Accepted;
            }
        }
        public void Dispose() { lock (Gate) { _disposed = true; Raised.Remove(this); } }
        // Stand-in only: the host's "Revit thread" calls this in a loop. It waits up to waitMilliseconds for a raised
        // event and runs its handler on the calling thread, one at a time, as Revit does when idle.
        public static bool RunPending(UIApplication app, int waitMilliseconds)
        {
            ExternalEvent e;
            lock (Gate)
            {
                if (Raised.Count == 0 && waitMilliseconds > 0) Monitor.Wait(Gate, waitMilliseconds);
                if (Raised.Count == 0) return false;
                e = Raised[0]; Raised.RemoveAt(0);
            }
            try { e._h.Execute(app); }
            catch (Exception ex) { Console.Error.WriteLine("ExternalEvent " + SafeName(e._h) + ": " + ex); }
            return true;
        }
        static string SafeName(IExternalEventHandler h) { try { return h.GetName(); } catch { return h.GetType().Name; } }
    }

    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogIcon { TaskDialogIconNone = 0, TaskDialogIconWarning = 1, TaskDialogIconError = 2, TaskDialogIconInformation = 3, TaskDialogIconShield = 4 }
    public class TaskDialog
    {
        // Headless: Show() returns this result (settable by a host or a test) and records the dialog.
        public static TaskDialogResult NextResult { get; set; } = TaskDialogResult.Ok;
        public static readonly List<string> Shown = new List<string>();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;
        public TaskDialogIcon MainIcon { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public TaskDialogResult Show()
        {
            lock (Shown) Shown.Add(Title + ": " + MainInstruction + " " + MainContent);
            return NextResult;
        }
        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }
}
