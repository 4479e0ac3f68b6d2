// Stand-in for Visual Studio's automation model (EnvDTE's DTE, served as SDTE): the solution and its
// projects (their automation objects), the active document and its window, the build and window
// events (raised by the host around a build and when another document becomes active) and the
// Tools > Options pages as property collections (Properties["VSDP", "VSDP"]: the public properties
// of the page a package registered with ProvideOptionPage). Only the members the project calls work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VsHost
{
    public class HostDTE : EnvDTE.DTE
    {
        private readonly Host Host;
        private readonly HostSolution TheSolution;
        private readonly HostEvents TheEvents = new HostEvents();

        public HostDTE(Host Host)
        {
            this.Host = Host;
            TheSolution = new HostSolution(Host, this);
        }

        public EnvDTE.Solution Solution { get { return TheSolution; } }
        public HostSolution HostSolution { get { return TheSolution; } }
        public EnvDTE.Events Events { get { return TheEvents; } }
        public HostBuildEvents BuildEvents { get { return TheEvents.HostBuildEvents; } }
        public HostWindowEvents WindowEvents { get { return TheEvents.HostWindowEvents; } }

        /// <summary>The document of the active window; null when no document is open.</summary>
        public HostDocument HostActiveDocument { get; private set; }
        public EnvDTE.Document ActiveDocument { get { return HostActiveDocument; } }
        public EnvDTE.Window ActiveWindow { get { return HostActiveDocument == null ? null : HostActiveDocument.ActiveWindow; } }

        /// <summary>Makes the document's window the active one and raises WindowActivated, as the
        /// shell does when the user switches to another document tab.</summary>
        public void Activate(HostDocument Document)
        {
            if (Document == HostActiveDocument)
                return;
            var LostFocus = ActiveWindow;
            HostActiveDocument = Document;
            WindowEvents.RaiseWindowActivated(Document.ActiveWindow, LostFocus);
        }

        /// <summary>The options page registered under the category and page name, as properties.</summary>
        public EnvDTE.Properties get_Properties(string Category, string Page)
        {
            var Options = Host.GetOptionPage(Category, Page);
            if (Options == null)
                throw new ArgumentException("No options page " + Category + " > " + Page + ".");
            return new HostProperties(Options);
        }

        public EnvDTE.DTE DTE { get { return this; } }
        public EnvDTE.DTE Application { get { return this; } }
        /// <summary>
        /// A fixed name; Visual Studio's DTE reports its own product name here.
        /// </summary>
        public string Name { get { return "Visual Studio stand-in"; } }

        public global::System.String FileName { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Version { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object CommandBars { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Windows Windows { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.AddIns AddIns { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Window MainWindow { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.vsDisplay DisplayMode { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Commands Commands { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.SelectedItems SelectedItems { get { throw new global::System.NotSupportedException(); } }
        public global::System.String CommandLineArguments { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean get_IsOpenFile(global::System.String ViewKind, global::System.String FileName) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 LocaleID { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.WindowConfigurations WindowConfigurations { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Documents Documents { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Globals Globals { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.StatusBar StatusBar { get { throw new global::System.NotSupportedException(); } }
        public global::System.String FullName { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean UserControl { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ObjectExtenders ObjectExtenders { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Find Find { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.vsIDEMode Mode { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ItemOperations ItemOperations { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.UndoContext UndoContext { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Macros Macros { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object ActiveSolutionProjects { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DTE MacrosIDE { get { throw new global::System.NotSupportedException(); } }
        public global::System.String RegistryRoot { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ContextAttributes ContextAttributes { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.SourceControl SourceControl { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean SuppressUI { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Debugger Debugger { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Edition { get { throw new global::System.NotSupportedException(); } }
        public void Quit() { throw new global::System.NotSupportedException(); }
        public global::System.Object GetObject(global::System.String Name) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.Window OpenFile(global::System.String ViewKind, global::System.String FileName) { throw new global::System.NotSupportedException(); }
        public void ExecuteCommand(global::System.String CommandName, global::System.String CommandArgs) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.wizardResult LaunchWizard(global::System.String VSZFile, ref global::System.Object[] ContextParams) { throw new global::System.NotSupportedException(); }
        public global::System.String SatelliteDllPath(global::System.String Path, global::System.String Name) { throw new global::System.NotSupportedException(); }
    }

    /// <summary>The open solution: a file path (the folder of its first project when none was
    /// given, as Visual Studio makes one around a project opened alone) and the projects' automation
    /// objects in the order they were opened.</summary>
    public class HostSolution : EnvDTE.Solution, EnvDTE.Projects
    {
        private readonly Host Host;
        private readonly HostDTE Owner;
        private readonly List<EnvDTE.Project> Items = new List<EnvDTE.Project>();
        private string SolutionFile;

        public HostSolution(Host Host, HostDTE Owner)
        {
            this.Host = Host;
            this.Owner = Owner;
        }

        public string FullName
        {
            get
            {
                if (SolutionFile == null && Items.Count > 0)
                    return Path.ChangeExtension(Items[0].FullName, ".sln");
                return SolutionFile ?? "";
            }
        }

        public string FileName { get { return FullName; } }

        /// <summary>Names the solution file in its folder, made when missing (Visual Studio's File >
        /// New > Solution).</summary>
        public void Create(string Destination, string Name)
        {
            SolutionFile = Path.Combine(Directory.CreateDirectory(Destination).FullName, Name.EndsWith(".sln") ? Name : Name + ".sln");
        }

        /// <summary>Called by the host once a project is loaded.</summary>
        internal void Add(EnvDTE.Project Project)
        {
            Items.Add(Project);
        }

        public EnvDTE.Projects Projects { get { return this; } }
        public int Count { get { return Items.Count; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }

        public EnvDTE.Project Item(object index)
        {
            if (index is int)
                return Items[(int)index - 1];
            return Items.FirstOrDefault(p => p.UniqueName == (string)index || p.Name == (string)index);
        }

        /// <summary>Opens the project file through the project factory registered for it.</summary>
        public EnvDTE.Project AddFromFile(string FileName, bool Exclusive)
        {
            // Exclusive is ignored: the project always joins the current solution, whereas in
            // Visual Studio true closes the current solution and opens the project in a new one.
            return Host.OpenProject(FileName);
        }

        public EnvDTE.SolutionBuild SolutionBuild { get { return new HostSolutionBuild(this); } }
        public EnvDTE.DTE DTE { get { return Owner; } }
        public EnvDTE.DTE Parent { get { return Owner; } }

        public global::System.Boolean IsOpen { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Kind { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Properties Properties { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean IsDirty { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.String get_TemplatePath(global::System.String ProjectType) { throw new global::System.NotSupportedException(); }
        public global::System.Boolean Saved { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Globals Globals { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.AddIns AddIns { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object get_Extender(global::System.String ExtenderName) { throw new global::System.NotSupportedException(); }
        public global::System.Object ExtenderNames { get { throw new global::System.NotSupportedException(); } }
        public global::System.String ExtenderCATID { get { throw new global::System.NotSupportedException(); } }
        public void SaveAs(global::System.String FileName) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.Project AddFromTemplate(global::System.String FileName, global::System.String Destination, global::System.String ProjectName, global::System.Boolean Exclusive) { throw new global::System.NotSupportedException(); }
        public void Open(global::System.String FileName) { throw new global::System.NotSupportedException(); }
        public void Close(global::System.Boolean SaveFirst) { throw new global::System.NotSupportedException(); }
        /// <summary>Closes the project: it leaves the solution, and the host builds it no more.</summary>
        public void Remove(EnvDTE.Project proj) { Items.RemoveAll(p => p.FullName == proj.FullName); HostProjectCommands.Close(Host, proj); }
        public global::EnvDTE.ProjectItem FindProjectItem(global::System.String FileName) { throw new global::System.NotSupportedException(); }
        public global::System.String ProjectItemsTemplatePath(global::System.String ProjectKind) { throw new global::System.NotSupportedException(); }
    }

    /// <summary>The solution's build: its dependencies are those set in the solution; the host's
    /// solution has none set, so each project depends on no other.</summary>
    public class HostSolutionBuild : EnvDTE.SolutionBuild, EnvDTE.BuildDependencies
    {
        private readonly HostSolution Owner;

        public HostSolutionBuild(HostSolution Owner)
        {
            this.Owner = Owner;
        }

        public EnvDTE.BuildDependencies BuildDependencies { get { return this; } }

        public EnvDTE.BuildDependency Item(object index)
        {
            var Project = Owner.Item(index);
            return Project == null ? null : new HostBuildDependency(Project);
        }

        public global::EnvDTE.Solution Parent { get { throw new global::System.NotSupportedException(); } }
        global::EnvDTE.SolutionBuild global::EnvDTE.BuildDependencies.Parent { get { throw new global::System.NotSupportedException(); } }
        public global::System.Int32 Count { get { throw new global::System.NotSupportedException(); } }
        public global::System.Collections.IEnumerator GetEnumerator() { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.DTE DTE { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.SolutionConfiguration ActiveConfiguration { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.vsBuildState BuildState { get { throw new global::System.NotSupportedException(); } }
        public global::System.Int32 LastBuildInfo { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object StartupProjects { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.SolutionConfigurations SolutionConfigurations { get { throw new global::System.NotSupportedException(); } }
        public void Build(global::System.Boolean WaitForBuildToFinish) { throw new global::System.NotSupportedException(); }
        public void Debug() { throw new global::System.NotSupportedException(); }
        public void Deploy(global::System.Boolean WaitForDeployToFinish) { throw new global::System.NotSupportedException(); }
        public void Clean(global::System.Boolean WaitForCleanToFinish) { throw new global::System.NotSupportedException(); }
        public void Run() { throw new global::System.NotSupportedException(); }
        public void BuildProject(global::System.String SolutionConfiguration, global::System.String ProjectUniqueName, global::System.Boolean WaitForBuildToFinish) { throw new global::System.NotSupportedException(); }
    }

    public class HostBuildDependency : EnvDTE.BuildDependency
    {
        public HostBuildDependency(EnvDTE.Project Project)
        {
            this.Project = Project;
        }

        public EnvDTE.Project Project { get; private set; }
        public object RequiredProjects { get { return new object[0]; } }

        public global::EnvDTE.DTE DTE { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.BuildDependencies Collection { get { throw new global::System.NotSupportedException(); } }
        public void AddProject(global::System.String ProjectUniqueName) { throw new global::System.NotSupportedException(); }
        public void RemoveProject(global::System.String ProjectUniqueName) { throw new global::System.NotSupportedException(); }
        public void RemoveAllProjects() { throw new global::System.NotSupportedException(); }
    }

    public class HostEvents : EnvDTE.Events
    {
        public readonly HostBuildEvents HostBuildEvents = new HostBuildEvents();
        public readonly HostWindowEvents HostWindowEvents = new HostWindowEvents();

        public EnvDTE.BuildEvents BuildEvents { get { return HostBuildEvents; } }

        /// <summary>The host's window events; the filter (one window's events only) is not kept:
        /// every caller here asks for all windows.</summary>
        public EnvDTE.WindowEvents get_WindowEvents(EnvDTE.Window WindowFilter) { return HostWindowEvents; }

        public global::EnvDTE.CommandBarEvents get_CommandBarEvents(global::System.Object CommandBarControl) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.CommandEvents get_CommandEvents(global::System.String Guid, global::System.Int32 ID) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.SelectionEvents SelectionEvents { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.SolutionEvents SolutionEvents { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.OutputWindowEvents get_OutputWindowEvents(global::System.String Pane) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.FindEvents FindEvents { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.TaskListEvents get_TaskListEvents(global::System.String Filter) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.DTEEvents DTEEvents { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DocumentEvents get_DocumentEvents(global::EnvDTE.Document Document) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.ProjectItemsEvents SolutionItemsEvents { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ProjectItemsEvents MiscFilesEvents { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DebuggerEvents DebuggerEvents { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.TextEditorEvents get_TextEditorEvents(global::EnvDTE.TextDocument TextDocumentFilter) { throw new global::System.NotSupportedException(); }
        public global::System.Object GetObject(global::System.String Name) { throw new global::System.NotSupportedException(); }
    }

    public class HostBuildEvents : EnvDTE.BuildEvents
    {
        public event EnvDTE._dispBuildEvents_OnBuildBeginEventHandler OnBuildBegin;
        public event EnvDTE._dispBuildEvents_OnBuildDoneEventHandler OnBuildDone;
        /// <summary>
        /// Nothing here raises the per-project events; Visual Studio raises them around each
        /// project configuration it builds, between OnBuildBegin and OnBuildDone.
        /// </summary>
        public event EnvDTE._dispBuildEvents_OnBuildProjConfigBeginEventHandler OnBuildProjConfigBegin;
        public event EnvDTE._dispBuildEvents_OnBuildProjConfigDoneEventHandler OnBuildProjConfigDone;

        /// <summary>How many handlers are hooked to OnBuildBegin and OnBuildDone.</summary>
        public int BeginHandlers { get { return OnBuildBegin == null ? 0 : OnBuildBegin.GetInvocationList().Length; } }
        public int DoneHandlers { get { return OnBuildDone == null ? 0 : OnBuildDone.GetInvocationList().Length; } }

        public void RaiseBuildBegin(EnvDTE.vsBuildScope Scope, EnvDTE.vsBuildAction Action)
        {
            if (OnBuildBegin != null)
                OnBuildBegin(Scope, Action);
        }

        public void RaiseBuildDone(EnvDTE.vsBuildScope Scope, EnvDTE.vsBuildAction Action)
        {
            if (OnBuildDone != null)
                OnBuildDone(Scope, Action);
        }
    }

    public class HostWindowEvents : EnvDTE.WindowEvents
    {
        /// <summary>
        /// Only WindowActivated is ever raised here; WindowClosing, WindowMoved and WindowCreated
        /// never fire, although Visual Studio raises them as windows close, move and open.
        /// </summary>
        public event EnvDTE._dispWindowEvents_WindowClosingEventHandler WindowClosing;
        public event EnvDTE._dispWindowEvents_WindowMovedEventHandler WindowMoved;
        public event EnvDTE._dispWindowEvents_WindowActivatedEventHandler WindowActivated;
        public event EnvDTE._dispWindowEvents_WindowCreatedEventHandler WindowCreated;

        /// <summary>How many handlers are hooked to WindowActivated.</summary>
        public int ActivatedHandlers { get { return WindowActivated == null ? 0 : WindowActivated.GetInvocationList().Length; } }

        public void RaiseWindowActivated(EnvDTE.Window GotFocus, EnvDTE.Window LostFocus)
        {
            if (WindowActivated != null)
                WindowActivated(GotFocus, LostFocus);
        }
    }

    /// <summary>An open document and its one window.</summary>
    public class HostDocument : EnvDTE.Document
    {
        public HostDocument(string FullName, EnvDTE.ProjectItem ProjectItem)
        {
            this.FullName = FullName;
            this.ProjectItem = ProjectItem;
            ActiveWindow = new HostWindow(this);
        }

        public string FullName { get; private set; }
        /// <summary>The project item of the file (null when no project holds it), which the host names.</summary>
        public EnvDTE.ProjectItem ProjectItem { get; private set; }
        /// <summary>The window that WindowActivated hands on.</summary>
        public EnvDTE.Window ActiveWindow { get; private set; }

        public global::System.String Name { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Path { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DTE DTE { get { throw new global::System.NotSupportedException(); } }
        /// <summary>
        /// Activating through the document throws in this stub, while in Visual Studio it brings
        /// the document's window to the front; the active document changes only through
        /// HostDTE.Activate.
        /// </summary>
        public void Activate() { throw new global::System.NotSupportedException(); }
        public global::System.String Kind { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Documents Collection { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean ReadOnly { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean Saved { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Windows Windows { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object Selection { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object get_Extender(global::System.String ExtenderName) { throw new global::System.NotSupportedException(); }
        public global::System.Object ExtenderNames { get { throw new global::System.NotSupportedException(); } }
        public global::System.String ExtenderCATID { get { throw new global::System.NotSupportedException(); } }
        public global::System.Int32 IndentSize { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Language { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.Int32 TabSize { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Type { get { throw new global::System.NotSupportedException(); } }
        public void Close(global::EnvDTE.vsSaveChanges Save) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.Window NewWindow() { throw new global::System.NotSupportedException(); }
        public global::System.Boolean Redo() { throw new global::System.NotSupportedException(); }
        public global::System.Boolean Undo() { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.vsSaveStatus Save(global::System.String FileName) { throw new global::System.NotSupportedException(); }
        public global::System.Object Object(global::System.String ModelKind) { throw new global::System.NotSupportedException(); }
        public void PrintOut() { throw new global::System.NotSupportedException(); }
        public void ClearBookmarks() { throw new global::System.NotSupportedException(); }
        public global::System.Boolean MarkText(global::System.String Pattern, global::System.Int32 Flags) { throw new global::System.NotSupportedException(); }
        public global::System.Boolean ReplaceText(global::System.String FindText, global::System.String ReplaceText, global::System.Int32 Flags) { throw new global::System.NotSupportedException(); }
    }

    public class HostWindow : EnvDTE.Window
    {
        private readonly HostDocument Owner;

        public HostWindow(HostDocument Owner)
        {
            this.Owner = Owner;
        }

        public EnvDTE.Document Document { get { return Owner; } }

        public global::System.String Caption { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ProjectItem ProjectItem { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Project Project { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DTE DTE { get { throw new global::System.NotSupportedException(); } }
        /// <summary>
        /// Activating the window throws here, unlike Visual Studio, where it makes the window
        /// active; use HostDTE.Activate on its document instead.
        /// </summary>
        public void Activate() { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.Windows Collection { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean Visible { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.Int32 Left { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.Int32 Top { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.Int32 Width { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.Int32 Height { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.vsWindowState WindowState { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.vsWindowType Type { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.LinkedWindows LinkedWindows { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Window LinkedWindowFrame { get { throw new global::System.NotSupportedException(); } }
        public global::System.IntPtr HWnd { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Kind { get { throw new global::System.NotSupportedException(); } }
        public global::System.String ObjectKind { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object Object { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object get_DocumentData(global::System.String bstrWhichData) { throw new global::System.NotSupportedException(); }
        public global::System.Object Selection { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean Linkable { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean IsFloating { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean AutoHides { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ContextAttributes ContextAttributes { get { throw new global::System.NotSupportedException(); } }
        public void SetFocus() { throw new global::System.NotSupportedException(); }
        public void SetKind(global::EnvDTE.vsWindowType eKind) { throw new global::System.NotSupportedException(); }
        public void Detach() { throw new global::System.NotSupportedException(); }
        public void Attach(global::System.IntPtr lWindowHandle) { throw new global::System.NotSupportedException(); }
        public void Close(global::EnvDTE.vsSaveChanges SaveChanges) { throw new global::System.NotSupportedException(); }
        public void SetSelectionContainer(ref global::System.Object[] Objects) { throw new global::System.NotSupportedException(); }
        public void SetTabPicture(global::System.Object Picture) { throw new global::System.NotSupportedException(); }
    }

    /// <summary>An options page's public properties, read and written on the page object itself
    /// (a page's automation object is the page). Item throws for a name the page lacks, as the
    /// automation model does.</summary>
    public class HostProperties : EnvDTE.Properties
    {
        private readonly object Page;

        public HostProperties(object Page)
        {
            this.Page = Page;
        }

        private IEnumerable<PropertyInfo> Infos
        {
            get { return Page.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0); }
        }

        public int Count { get { return Infos.Count(); } }
        public IEnumerator GetEnumerator() { return Infos.Select(p => (EnvDTE.Property)new HostProperty(this, Page, p)).GetEnumerator(); }

        public EnvDTE.Property Item(object index)
        {
            // Only a name is accepted: a numeric index fails the string cast and throws
            // InvalidCastException, whereas Visual Studio's Properties.Item also takes a one-based
            // number.
            var Info = Infos.FirstOrDefault(p => p.Name == (string)index);
            if (Info == null)
                throw new ArgumentException("No property " + index + " on " + Page.GetType().Name + ".");
            return new HostProperty(this, Page, Info);
        }

        public object Parent { get { return Page; } }

        public global::System.Object Application { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DTE DTE { get { throw new global::System.NotSupportedException(); } }
    }

    public class HostProperty : EnvDTE.Property
    {
        private readonly HostProperties Owner;
        private readonly object Page;
        private readonly PropertyInfo Info;

        public HostProperty(HostProperties Owner, object Page, PropertyInfo Info)
        {
            this.Owner = Owner;
            this.Page = Page;
            this.Info = Info;
        }

        public string Name { get { return Info.Name; } }
        public Type PropertyType { get { return Info.PropertyType; } }
        public EnvDTE.Properties Parent { get { return Owner; } }
        public EnvDTE.Properties Collection { get { return Owner; } }

        public object Value
        {
            get { return Info.GetValue(Page, null); }
            // The value is set by reflection with no type conversion, so it must already be of the
            // property's type, and a property without a public setter throws here.
            set { Info.SetValue(Page, value, null); }
        }

        public void let_Value(object lppvReturn)
        {
            Value = lppvReturn;
        }

        public global::System.Object get_IndexedValue(global::System.Object Index1, global::System.Object Index2, global::System.Object Index3, global::System.Object Index4) { throw new global::System.NotSupportedException(); }
        public void set_IndexedValue(global::System.Object Index1, global::System.Object Index2, global::System.Object Index3, global::System.Object Index4, global::System.Object value) { throw new global::System.NotSupportedException(); }
        public global::System.Int16 NumIndices { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object Application { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object Object { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DTE DTE { get { throw new global::System.NotSupportedException(); } }
    }
}
