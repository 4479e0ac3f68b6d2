// Stand-in for Visual Studio itself, the host: the service provider a package is sited with. It
// opens documents and projects through the package's factories and builds the solution.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VsHost
{
    public class Host : IServiceProvider, Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
        private readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
        public readonly List<Package> Packages = new List<Package>();
        public readonly HostRegistry Registry;
        public readonly HostDTE DTE;
        public readonly HostOpenDocument Documents;
        public readonly OleMenuCommandService MenuCommands;
        /// <summary>The loaded projects' hierarchies, in the order they were opened.</summary>
        public readonly List<IVsHierarchy> Projects = new List<IVsHierarchy>();
        private readonly Dictionary<Type, DialogPage> OptionPages = new Dictionary<Type, DialogPage>();
        private EditorHost _Editor;

        public Host()
        {
            var OutputWindow = new HostOutputWindow();
            Guid BuildPane = VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid;
            OutputWindow.CreatePane(ref BuildPane, "Build", 1, 0);
            Registry = new HostRegistry(this);
            DTE = new HostDTE(this);
            Documents = new HostOpenDocument(this);
            MenuCommands = new OleMenuCommandService(this);
            Services.Add(typeof(SVsOutputWindow), OutputWindow);
            Services.Add(typeof(SVsUIShell), new HostUIShell());
            Services.Add(typeof(IErrorListWindow), new HostErrorList());
            Services.Add(typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider), this);
            Services.Add(typeof(SVsRegisterProjectTypes), Registry);
            Services.Add(typeof(SVsRegisterEditors), Registry);
            Services.Add(typeof(SLocalRegistry), Registry);
            Services.Add(typeof(IMenuCommandService), MenuCommands);
            Services.Add(typeof(SDTE), DTE);
            Services.Add(typeof(EnvDTE.DTE), DTE);
            Services.Add(typeof(SVsUIShellOpenDocument), Documents);
            Services.Add(typeof(SVsShellDebugger), new HostDebugger(this));
        }

        /// <summary>Sites the package with this provider, as Visual Studio does when it loads a
        /// package; the package's Initialize runs from there.</summary>
        public void Load(Package Package)
        {
            Packages.Add(Package);
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(Package.SetSite(this));
        }

        public object GetService(Type serviceType)
        {
            object Service;
            // A type not added in the constructor gives null; Visual Studio offers far more
            // services than the twelve added there, so a package asking for any other one gets
            // null in this host.
            return Services.TryGetValue(serviceType, out Service) ? Service : null;
        }

        int Microsoft.VisualStudio.OLE.Interop.IServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            // Visual Studio answers QueryService with the requested service, but this host throws
            // NotSupportedException on every call, so only the managed GetService reaches its
            // services.
            throw new NotSupportedException();
        }

        #region what the loaded packages registered

        private IEnumerable<T> Registrations<T>() where T : Attribute
        {
            return Packages.SelectMany(p => p.GetType().GetCustomAttributes(typeof(T), true).Cast<T>());
        }

        /// <summary>The editor factory registered with the highest priority for the extension.</summary>
        public IVsEditorFactory EditorFactoryFor(string Extension)
        {
            IVsEditorFactory Factory = null;
            foreach (var Registration in Registrations<ProvideEditorExtensionAttribute>()
                .Where(r => String.Equals(r.Extension, Extension, StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.Priority))
                if (Registry.EditorFactories.TryGetValue(Registration.FactoryType.GUID, out Factory))
                    return Factory;
            return null;
        }

        private ProvideProjectFactoryAttribute ProjectTypeFor(string Extension)
        {
            return Registrations<ProvideProjectFactoryAttribute>().FirstOrDefault(r => String.Equals("." + r.DefaultProjectExtension, Extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The options page of the category and page name (ProvideOptionPage), made once.</summary>
        public object GetOptionPage(string Category, string Page)
        {
            var Registration = Registrations<ProvideOptionPageAttribute>().FirstOrDefault(r => r.CategoryName == Category && r.PageName == Page);
            if (Registration == null)
                return null;
            DialogPage Options;
            if (!OptionPages.TryGetValue(Registration.PageType, out Options))
                OptionPages[Registration.PageType] = Options = (DialogPage)Activator.CreateInstance(Registration.PageType);
            return Options.AutomationObject;
        }

        public IEnumerable<ProvideOptionPageAttribute> OptionPageRegistrations
        {
            get { return Registrations<ProvideOptionPageAttribute>(); }
        }

        /// <summary>The commands of the packages' menu resources (ProvideMenuResource): each button's
        /// id symbol, text and command id.</summary>
        public IEnumerable<Tuple<string, string, CommandID>> MenuButtons
        {
            get
            {
                foreach (var Package in Packages)
                    foreach (ProvideMenuResourceAttribute Registration in Package.GetType().GetCustomAttributes(typeof(ProvideMenuResourceAttribute), true))
                    {
                        XDocument Table;
                        using (var Stream = Package.GetType().Assembly.GetManifestResourceStream(Registration.ResourceID))
                            Table = XDocument.Load(Stream);
                        XNamespace Ns = Table.Root.Name.Namespace;
                        var Guids = Table.Descendants(Ns + "GuidSymbol").ToDictionary(g => (string)g.Attribute("name"));
                        foreach (var Button in Table.Descendants(Ns + "Button"))
                        {
                            var Group = Guids[(string)Button.Attribute("guid")];
                            string IdName = (string)Button.Attribute("id");
                            var Id = Group.Elements(Ns + "IDSymbol").First(s => (string)s.Attribute("name") == IdName);
                            string Value = (string)Id.Attribute("value");
                            int Number = Value.StartsWith("0x") ? Convert.ToInt32(Value.Substring(2), 16) : Int32.Parse(Value);
                            yield return Tuple.Create(IdName, (string)Button.Descendants(Ns + "ButtonText").FirstOrDefault(),
                                new CommandID(new Guid((string)Group.Attribute("value")), Number));
                        }
                    }
            }
        }

        /// <summary>The editor: the stand-in editor's services composed with the MEF components the
        /// loaded packages' extension manifests name (source.extension.vsixmanifest beside the
        /// package's assembly), and the host's service provider as SVsServiceProvider.</summary>
        public EditorHost Editor
        {
            get
            {
                if (_Editor == null)
                {
                    var Components = new List<Assembly>();
                    foreach (var Package in Packages)
                    {
                        string Folder = InstallFolder(Package.GetType().Assembly);
                        string Manifest = Path.Combine(Folder, "source.extension.vsixmanifest");
                        if (!File.Exists(Manifest))
                            continue;
                        var Document = XDocument.Load(Manifest);
                        foreach (var Asset in Document.Descendants(Document.Root.Name.Namespace + "Asset").Where(a => (string)a.Attribute("Type") == "Microsoft.VisualStudio.MefComponent"))
                        {
                            // A component already loaded (the package's own references) is that one.
                            string Name = Path.GetFileNameWithoutExtension((string)Asset.Attribute("Path"));
                            Components.Add(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Name)
                                ?? Assembly.LoadFrom(Path.Combine(Folder, (string)Asset.Attribute("Path"))));
                        }
                    }
                    _Editor = new EditorHost(Components.ToArray());
                    _Editor.Container.ComposeExportedValue<SVsServiceProvider>(new ServiceProvider((IServiceProvider)this));
                }
                return _Editor;
            }
        }

        /// <summary>The folder an assembly was installed in (where it was loaded from, even when a
        /// test runner runs a shadow copy of it), beside which its extension's files lie.</summary>
        private static string InstallFolder(Assembly Assembly)
        {
            return Path.GetDirectoryName(new Uri(Assembly.CodeBase).LocalPath);
        }

        #endregion

        #region documents

        /// <summary>Opens the document as the user does from the solution or File > Open: through
        /// the editor factory registered for its extension; its frame is shown.</summary>
        public HostWindowFrame OpenDocument(string FilePath)
        {
            Microsoft.VisualStudio.OLE.Interop.IServiceProvider Site;
            IVsUIHierarchy Hierarchy;
            uint ItemId;
            IVsWindowFrame Frame;
            Guid LogicalView = Guid.Empty;
            if (ErrorHandler.Failed(Documents.OpenDocumentViaProject(FilePath, ref LogicalView, out Site, out Hierarchy, out ItemId, out Frame)))
                return null;
            Frame.Show();
            return (HostWindowFrame)Frame;
        }

        /// <summary>The open document's frame, or null.</summary>
        public HostWindowFrame ActiveFrame
        {
            get
            {
                var Active = DTE.HostActiveDocument;
                HostWindowFrame Frame;
                return Active != null && Documents.Frames.TryGetValue(Active.FullName, out Frame) ? Frame : null;
            }
        }

        public void FindDocumentInProjects(string FullPath, out IVsUIHierarchy Hierarchy, out uint ItemId)
        {
            foreach (var Project in Projects.OfType<IVsProject>())
            {
                int Found;
                uint Id;
                if (ErrorHandler.Succeeded(Project.IsDocumentInProject(FullPath, out Found, new VSDOCUMENTPRIORITY[1], out Id)) && Found != 0)
                {
                    Hierarchy = Project as IVsUIHierarchy;
                    ItemId = Id;
                    return;
                }
            }
            Hierarchy = null;
            ItemId = VSConstants.VSITEMID_NIL;
        }

        /// <summary>The project item of the file in the solution's projects, or null.</summary>
        public EnvDTE.ProjectItem FindProjectItem(string FullPath)
        {
            foreach (EnvDTE.Project Project in DTE.Solution.Projects)
            {
                var Item = FindProjectItem(Project.ProjectItems, FullPath);
                if (Item != null)
                    return Item;
            }
            return null;
        }

        private static EnvDTE.ProjectItem FindProjectItem(EnvDTE.ProjectItems Items, string FullPath)
        {
            foreach (EnvDTE.ProjectItem Item in Items)
            {
                if (Item.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFile && String.Equals(Path.GetFullPath(Item.get_FileNames(1)), FullPath, StringComparison.OrdinalIgnoreCase))
                    return Item;
                if (Item.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFolder)
                {
                    var Found = FindProjectItem(Item.ProjectItems, FullPath);
                    if (Found != null)
                        return Found;
                }
            }
            return null;
        }

        /// <summary>A code window's view was made: the composed view creation listeners whose content
        /// type and view roles fit are told; what one throws is logged and the others go on.</summary>
        public void ViewCreated(HostTextView View)
        {
            var ContentType = View.View.TextBuffer.ContentType;
            // A code window's document view has these roles.
            var Roles = new[] { PredefinedTextViewRoles.Document, PredefinedTextViewRoles.Editable, PredefinedTextViewRoles.Interactive,
                PredefinedTextViewRoles.Structured, PredefinedTextViewRoles.Zoomable, PredefinedTextViewRoles.Analyzable, PredefinedTextViewRoles.PrimaryDocument };
            foreach (var Listener in Editor.Container.GetExports<IVsTextViewCreationListener, IDictionary<string, object>>())
            {
                if (!EditorHost.MetadataStrings(Listener.Metadata, "ContentTypes").Any(ContentType.IsOfType))
                    continue;
                var ListenerRoles = EditorHost.MetadataStrings(Listener.Metadata, "TextViewRoles");
                if (ListenerRoles.Any() && !ListenerRoles.Any(r => Roles.Contains(r, StringComparer.OrdinalIgnoreCase)))
                    continue;
                try
                {
                    Listener.Value.VsTextViewCreated(View);
                }
                catch (Exception Error)
                {
                    Editor.Log(Listener.Value.GetType().Name, Error is TargetInvocationException ? Error.InnerException : Error);
                }
            }
        }

        #endregion

        #region projects

        /// <summary>Opens a project file through the project factory registered for its extension
        /// and adds it to the solution; returns its automation object.</summary>
        public EnvDTE.Project OpenProject(string FilePath)
        {
            return CreateProject(Path.GetFullPath(FilePath), null, null, (uint)__VSCREATEPROJFLAGS.CPF_OPENFILE);
        }

        /// <summary>The item template of that file name in the template folder the packages registered
        /// for their project types' items (ProvideProjectItem), beside the package.</summary>
        public string ItemTemplate(string Name)
        {
            return Registrations<ProvideProjectItemAttribute>()
                .Select(r => Path.Combine(InstallFolder(r.ProjectFactoryType.Assembly), r.TemplatesDir.Replace('\\', Path.DirectorySeparatorChar), Name))
                .First(File.Exists);
        }

        /// <summary>Makes a project from the project type's template (ProvideProjectFactory's
        /// template folder beside the package, its .vstemplate) in Location\Name, as File > New >
        /// Project does: the template's items are copied, the project file is cloned by the factory.</summary>
        public EnvDTE.Project NewProject(string Extension, string Location, string Name)
        {
            var Type = ProjectTypeFor(Extension);
            string TemplateFolder = Path.Combine(InstallFolder(Type.FactoryType.Assembly), Type.ProjectTemplatesDirectory.Replace('\\', Path.DirectorySeparatorChar));
            var Template = XDocument.Load(Directory.GetFiles(TemplateFolder, "*.vstemplate").First());
            XNamespace Ns = Template.Root.Name.Namespace;
            var Project = Template.Descendants(Ns + "Project").First();
            string Folder = Path.Combine(Path.GetFullPath(Location), Name);
            Directory.CreateDirectory(Folder);
            foreach (var Item in Project.Elements(Ns + "ProjectItem"))
                File.Copy(Path.Combine(TemplateFolder, Item.Value), Path.Combine(Folder, (string)Item.Attribute("TargetFileName") ?? Item.Value), true);
            string ProjectFile = Path.Combine(TemplateFolder, (string)Project.Attribute("File"));
            // With ReplaceParameters the factory clones a copy whose parameters are filled.
            if ((string)Project.Attribute("ReplaceParameters") == "true")
            {
                string Filled = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, Path.GetFileName(ProjectFile));
                File.WriteAllText(Filled, File.ReadAllText(ProjectFile).Replace("$safeprojectname$", Name));
                ProjectFile = Filled;
            }
            var Created = CreateProject(ProjectFile, Folder, Name, (uint)__VSCREATEPROJFLAGS.CPF_CLONEFILE);
            if (!ProjectFile.StartsWith(TemplateFolder))
                Directory.Delete(Path.GetDirectoryName(ProjectFile), true);
            return Created;
        }

        private EnvDTE.Project CreateProject(string FilePath, string Location, string Name, uint Flags)
        {
            var Type = ProjectTypeFor(Path.GetExtension(FilePath));
            IVsProjectFactory Factory;
            if (Type == null || !Registry.ProjectFactories.TryGetValue(Type.FactoryType.GUID, out Factory))
                throw new ArgumentException("No project type is registered for " + Path.GetExtension(FilePath) + " files.");
            Guid Unknown = VSConstants.IID_IUnknown;
            IntPtr Created;
            int Canceled;
            ErrorHandler.ThrowOnFailure(Factory.CreateProject(FilePath, Location ?? Path.GetDirectoryName(FilePath), Name ?? Path.GetFileNameWithoutExtension(FilePath), Flags, ref Unknown, out Created, out Canceled));
            var Hierarchy = (IVsHierarchy)ComStructure.TakeObject(Created);
            object Automation;
            ErrorHandler.ThrowOnFailure(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out Automation));
            Projects.Add(Hierarchy);
            DTE.HostSolution.Add((EnvDTE.Project)Automation);
            return (EnvDTE.Project)Automation;
        }

        /// <summary>Builds, rebuilds or cleans the configuration of every project of the solution, as
        /// the solution build manager does: OnBuildBegin, each project configuration's buildable part
        /// started and waited for (its output going to the Build pane), OnBuildDone. Returns whether
        /// every project succeeded.</summary>
        public bool Build(EnvDTE.vsBuildAction Action, string Configuration)
        {
            IVsOutputWindowPane Pane;
            Guid BuildPane = VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid;
            ((IVsOutputWindow)GetService(typeof(SVsOutputWindow))).GetPane(ref BuildPane, out Pane);
            bool Succeeded = true;
            DTE.BuildEvents.RaiseBuildBegin(EnvDTE.vsBuildScope.vsBuildScopeSolution, Action);
            try
            {
                foreach (var Hierarchy in Projects)
                {
                    object Name;
                    Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out Name);
                    IVsCfgProvider Provider;
                    IVsCfg Config;
                    ErrorHandler.ThrowOnFailure(((IVsGetCfgProvider)Hierarchy).GetCfgProvider(out Provider));
                    if (ErrorHandler.Failed(((IVsCfgProvider2)Provider).GetCfgOfName(Configuration, "", out Config)))
                    {
                        Pane.OutputString(Name + ": no configuration " + Configuration + Environment.NewLine);
                        Succeeded = false;
                        continue;
                    }
                    IVsBuildableProjectCfg Buildable;
                    ErrorHandler.ThrowOnFailure(((IVsProjectCfg)Config).get_BuildableProjectCfg(out Buildable));
                    var Status = new BuildStatus();
                    uint Cookie;
                    Buildable.AdviseBuildStatusCallback(Status, out Cookie);
                    try
                    {
                        if (Action == EnvDTE.vsBuildAction.vsBuildActionClean)
                            ErrorHandler.ThrowOnFailure(Buildable.StartClean(Pane, 0));
                        else
                            ErrorHandler.ThrowOnFailure(Buildable.StartBuild(Pane, Action == EnvDTE.vsBuildAction.vsBuildActionRebuildAll ? (uint)BuildableProjectCfgOpts.Rebuild : 0));
                        // Visual Studio's solution build manager starts a build and returns while
                        // it runs, but here each project's build is waited for before the next
                        // starts. Build therefore blocks until BuildEnd is called for every
                        // project it reaches.
                        Status.Done.WaitOne();
                    }
                    finally
                    {
                        Buildable.UnadviseBuildStatusCallback(Cookie);
                    }
                    Succeeded &= Status.Success;
                }
            }
            finally
            {
                DTE.BuildEvents.RaiseBuildDone(EnvDTE.vsBuildScope.vsBuildScopeSolution, Action);
            }
            return Succeeded;
        }

        /// <summary>The build manager's callback of one project configuration's build.</summary>
        private class BuildStatus : IVsBuildStatusCallback
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public bool Success;

            public int BuildBegin(ref int pfContinue)
            {
                // BuildBegin here, like Tick below, always lets the build go on. In Visual Studio
                // these callbacks set the flag to 0 when the user cancels, which cannot happen in
                // this host.
                pfContinue = 1;
                return VSConstants.S_OK;
            }

            public int BuildEnd(int fSuccess)
            {
                Success = fSuccess != 0;
                Done.Set();
                return VSConstants.S_OK;
            }

            public int Tick(ref int pfContinue)
            {
                pfContinue = 1;
                return VSConstants.S_OK;
            }
        }

        #endregion
    }
}
