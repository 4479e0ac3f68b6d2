// Stand-in for the managed project framework's ProjectNode (Microsoft.VisualStudio.Project): the
// root of a project's hierarchy. It loads the project file (see MSBuildFile) into a tree of file,
// folder and reference nodes, gets and sets project properties, adds files and folders, saves the
// file, and runs a build through the project's own overrides (PrepareBuild, then
// DoMSBuildSubmission for the target).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Build.Execution;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    public enum MSBuildResult
    {
        Successful,
        Failed
    }

    /// <summary>How a build is submitted: Async returns at once and reports through the callback,
    /// Sync finishes before returning.</summary>
    public enum BuildKind
    {
        Sync,
        Async
    }

    public abstract class ProjectNode : HierarchyNode, IVsProject, IVsGetCfgProvider, IVsComponentUser
    {
        private uint LastItemId;
        private ConfigProvider _ConfigProvider;
        private ReferenceContainerNode ReferenceContainer;
        private OAProject Automation;
        private bool Loading;

        protected ProjectNode()
        {
            ID = RootId;
            ImageHandler = new ImageHandler();
            FileTemplateProcessor = new TokenProcessor();
        }

        public override ProjectNode ProjectMgr { get { return this; } set { } }

        /// <summary>The provider the project was sited with; the last sited project's is kept for all.</summary>
        public static Microsoft.VisualStudio.Shell.ServiceProvider ServiceProvider { get; private set; }
        public Microsoft.VisualStudio.Shell.ServiceProvider Site { get; private set; }

        /// <summary>The project file, as MSBuild would hold it; null until the project is loaded.</summary>
        public MSBuildFile BuildProject { get; private set; }
        public ImageHandler ImageHandler { get; private set; }
        public TokenProcessor FileTemplateProcessor { get; private set; }

        public abstract Guid ProjectGuid { get; }
        public virtual string ProjectType { get { return GetType().Name; } }

        /// <summary>The project file's full path.</summary>
        public string ProjectFile { get { return BuildProject == null ? null : BuildProject.FullPath; } }
        public string ProjectFolder { get { return BuildProject == null ? null : Path.GetDirectoryName(BuildProject.FullPath); } }
        public override string Url { get { return ProjectFile; } }
        public override string Caption { get { return Path.GetFileNameWithoutExtension(ProjectFile); } }

        public bool CanProjectDeleteItems { get; set; }
        public bool CanFileNodesHaveChilds { get; set; }
        public bool SupportsProjectDesigner { get; set; }
        public bool ShowProjectInSolutionPage { get; set; }

        /// <summary>The configuration GetProjectProperty evaluates for; set by a build.</summary>
        private string CurrentConfig;

        internal uint NextItemId()
        {
            return ++LastItemId;
        }

        public override int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
        {
            Site = new Microsoft.VisualStudio.Shell.ServiceProvider(psp);
            ServiceProvider = Site;
            return VSConstants.S_OK;
        }

        public override object GetAutomationObject()
        {
            return Automation ?? (Automation = new OAProject(this));
        }

        #region loading and saving

        /// <summary>Opens the project file, or with CPF_CLONEFILE copies the template file to
        /// Location\Name and opens the copy; then builds the node tree from its items.</summary>
        public virtual void Load(string fileName, string location, string name, uint flags)
        {
            if ((flags & (uint)__VSCREATEPROJFLAGS.CPF_CLONEFILE) != 0)
            {
                string Target = Path.Combine(location, name.EndsWith(Path.GetExtension(fileName), StringComparison.OrdinalIgnoreCase) ? name : name + Path.GetExtension(fileName));
                Directory.CreateDirectory(location);
                File.Copy(fileName, Target, true);
                fileName = Target;
            }
            BuildProject = MSBuildFile.Load(fileName);
            Loading = true;
            try
            {
                ReferenceContainer = new ReferenceContainerNode(this);
                AddChild(ReferenceContainer);
                foreach (var Item in BuildProject.GetItems())
                {
                    if (Item.ItemName == ProjectFileConstants.Folder)
                        CreateFolderNodes(Item.Include, Item);
                    else if (Item.ItemName == ProjectFileConstants.ProjectReference)
                        ReferenceContainer.AddChild(CreateProjectReferenceNode(Item));
                    else if (IsFileItemType(Item.ItemName))
                        CreateFolderNodes(Path.GetDirectoryName(Item.Include.Replace('\\', Path.DirectorySeparatorChar))).AddChild(CreateFileNode(Item));
                }
            }
            finally
            {
                Loading = false;
            }
        }

        private static bool IsFileItemType(string ItemType)
        {
            return ItemType == ProjectFileConstants.Compile || ItemType == ProjectFileConstants.Content
                || ItemType == ProjectFileConstants.None || ItemType == ProjectFileConstants.EmbeddedResource;
        }

        public virtual void Save()
        {
            BuildProject.Save();
        }

        #endregion

        #region properties

        public string GetProjectProperty(string propertyName)
        {
            return GetProjectProperty(propertyName, true);
        }

        /// <summary>The property's value in the current configuration; null when the file lacks it.</summary>
        public virtual string GetProjectProperty(string propertyName, bool resetCache)
        {
            return BuildProject == null ? null : BuildProject.GetPropertyValue(propertyName, CurrentConfig);
        }

        /// <summary>Sets a property for every configuration; the file is written on Save.</summary>
        public virtual void SetProjectProperty(string propertyName, string propertyValue)
        {
            BuildProject.SetProperty(propertyName, propertyValue);
        }

        public virtual string GetAssemblyName(string config)
        {
            return BuildProject.GetPropertyValue("AssemblyName", config);
        }

        public virtual void SetConfiguration(string config)
        {
            CurrentConfig = config;
        }

        #endregion

        #region nodes

        internal HierarchyNode NodeFromItemId(uint itemid)
        {
            return Descendants().FirstOrDefault(n => n.ID == itemid);
        }

        internal HierarchyNode FindNodeByPath(string path)
        {
            if (String.IsNullOrEmpty(path))
                return null;
            string Full = Path.GetFullPath(path).TrimEnd('\\', '/');
            return Descendants().FirstOrDefault(n => n.Url != null && String.Equals(Path.GetFullPath(n.Url).TrimEnd('\\', '/'), Full, StringComparison.OrdinalIgnoreCase));
        }

        public IReferenceContainer GetReferenceContainer()
        {
            return ReferenceContainer;
        }

        public virtual FileNode CreateFileNode(ProjectElement item)
        {
            return new FileNode(this, item);
        }

        /// <summary>A file node over the project's item for the file (a full path or one relative to
        /// the project folder), adding the item when the project lacks it. The caller places the
        /// node in the tree.</summary>
        public virtual FileNode CreateFileNode(string file)
        {
            string Full = Path.GetFullPath(Path.Combine(ProjectFolder, file.Replace('\\', Path.DirectorySeparatorChar)));
            var Existing = FindNodeByPath(Full) as FileNode;
            if (Existing != null)
                return Existing;
            string Include = RelativeToProject(Full);
            var Item = BuildProject.GetItems().FirstOrDefault(i => IsFileItemType(i.ItemName) && String.Equals(i.Include, Include, StringComparison.OrdinalIgnoreCase));
            if (Item == null)
            {
                string ItemType = IsCodeFile(Full) ? ProjectFileConstants.Compile
                    : IsEmbeddedResource(Full) ? ProjectFileConstants.EmbeddedResource : ProjectFileConstants.Content;
                Item = BuildProject.AddItem(ItemType, Include);
                if (ItemType == ProjectFileConstants.Compile)
                    Item.SetMetadata(ProjectFileConstants.SubType, "Code");
            }
            return CreateFileNode(Item);
        }

        protected virtual FolderNode CreateFolderNode(string path, ProjectElement element)
        {
            return new FolderNode(this, path, element);
        }

        /// <summary>The node of a folder (a full path or one relative to the project folder), made
        /// with the folders above it when missing; the project node for the project folder itself.
        /// A folder made outside loading gets a Folder item and a directory on disk.</summary>
        public virtual HierarchyNode CreateFolderNodes(string path)
        {
            return CreateFolderNodes(path, null);
        }

        private HierarchyNode CreateFolderNodes(string path, ProjectElement element)
        {
            string Relative = RelativeToProject(Path.GetFullPath(Path.Combine(ProjectFolder, (path ?? "").Replace('\\', Path.DirectorySeparatorChar))));
            HierarchyNode Parent = this;
            string Sofar = "";
            foreach (string Part in Relative.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Sofar += Part + "\\";
                var Folder = Parent.AllChildren.OfType<FolderNode>().FirstOrDefault(f => String.Equals(f.Caption, Part, StringComparison.OrdinalIgnoreCase));
                bool Last = Sofar.Length == Relative.TrimEnd('\\').Length + 1;
                if (Folder != null && Last && element != null)
                    Folder.ItemNode = element;
                if (Folder == null)
                {
                    var Item = Last ? element : null;
                    if (Item == null && !Loading)
                    {
                        Item = BuildProject.AddItem(ProjectFileConstants.Folder, Sofar);
                        Directory.CreateDirectory(Path.Combine(ProjectFolder, Sofar.Replace('\\', Path.DirectorySeparatorChar)));
                    }
                    Folder = CreateFolderNode(Sofar, Item);
                    Parent.AddChild(Folder);
                }
                Parent = Folder;
            }
            return Parent;
        }

        /// <summary>A path relative to the project folder, with backslashes as the project file
        /// writes them: "" for the project folder, ".." for each folder out of it (names compared
        /// without case).</summary>
        private string RelativeToProject(string FullPath)
        {
            char[] Separators = { '\\', '/' };
            string[] From = Path.GetFullPath(ProjectFolder).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            string[] To = Path.GetFullPath(FullPath).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            int Common = 0;
            while (Common < From.Length && Common < To.Length && String.Equals(From[Common], To[Common], StringComparison.OrdinalIgnoreCase))
                Common++;
            return String.Join("\\", Enumerable.Repeat("..", From.Length - Common).Concat(To.Skip(Common)));
        }

        protected virtual ProjectReferenceNode CreateProjectReferenceNode(ProjectElement element)
        {
            return new ProjectReferenceNode(this, element);
        }

        /// <summary>Adds a ProjectReference item for another project file and its node.</summary>
        public virtual ProjectReferenceNode AddProjectReferenceNode(string projectFile, string name, Guid projectId)
        {
            string Include = RelativeToProject(projectFile);
            var Item = BuildProject.AddItem(ProjectFileConstants.ProjectReference, Include);
            Item.SetMetadata(ProjectFileConstants.Project, projectId.ToString("B"));
            Item.SetMetadata(ProjectFileConstants.Name, name);
            var Node = CreateProjectReferenceNode(Item);
            ReferenceContainer.AddChild(Node);
            return Node;
        }

        /// <summary>Shows the host's component selector; its choice comes back through AddComponent.</summary>
        public virtual int AddProjectReference()
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>IVsComponentUser: the component selector hands back the chosen projects
        /// (VSCOMPONENTSELECTORDATA of type Project); each becomes a project reference.</summary>
        public int AddComponent(VSADDCOMPOPERATION dwAddCompOperation, uint cComponents, IntPtr[] rgpcsdComponents, IntPtr hwndPickerDlg, VSADDCOMPRESULT[] pResult)
        {
            for (int i = 0; i < cComponents; i++)
            {
                var Data = Microsoft.VisualStudio.Shell.ComStructure.Read<VSCOMPONENTSELECTORDATA>(rgpcsdComponents[i]);
                if (Data.type != VSCOMPONENTTYPE.VSCOMPONENTTYPE_Project)
                    continue;
                Guid Id;
                Guid.TryParse(Data.bstrProjRef, out Id);
                AddProjectReferenceNode(Data.bstrFile, Data.bstrTitle, Id);
            }
            if (pResult != null && pResult.Length > 0)
                pResult[0] = VSADDCOMPRESULT.ADDCOMPRESULT_Success;
            return VSConstants.S_OK;
        }

        /// <summary>Copies a template to the target, filling its tokens; the project type does it.</summary>
        public virtual void AddFileFromTemplate(string source, string target)
        {
            throw new NotSupportedException();
        }

        public virtual bool IsCodeFile(string fileName)
        {
            return false;
        }

        public virtual bool IsEmbeddedResource(string fileName)
        {
            throw new NotSupportedException();
        }

        /// <summary>IVsProject's lookup: pfFound is 1 and pitemid the node's id when a node of this
        /// project stands for the document.</summary>
        public virtual int IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
        {
            var Node = FindNodeByPath(pszMkDocument);
            pfFound = Node == null ? 0 : 1;
            pitemid = Node == null ? NilId : Node.ID;
            if (pdwPriority != null && pdwPriority.Length > 0)
                pdwPriority[0] = Node == null ? VSDOCUMENTPRIORITY.DP_Unsupported : VSDOCUMENTPRIORITY.DP_Standard;
            return VSConstants.S_OK;
        }

        /// <summary>IVsProject: Add New Item (VSADDITEMOP_CLONEFILE: the template, filled through
        /// AddFileFromTemplate, becomes pszItemName in the folder of itemidLoc) and Add Existing Item
        /// (VSADDITEMOP_OPENFILE: each file is copied into that folder unless already there).</summary>
        public int AddItem(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, VSADDRESULT[] pResult)
        {
            var Parent = NodeFromItemId(itemidLoc);
            if (Parent == null || (Parent != this && !(Parent is FolderNode)))
                return VSConstants.E_INVALIDARG;
            string Folder = Parent == this ? ProjectFolder : Parent.Url;
            var Targets = new List<string>();
            if (dwAddItemOperation == VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE)
            {
                string Target = Path.Combine(Folder, pszItemName);
                AddFileFromTemplate(rgpszFilesToOpen[0], Target);
                Targets.Add(Target);
            }
            else if (dwAddItemOperation == VSADDITEMOPERATION.VSADDITEMOP_OPENFILE)
            {
                for (int i = 0; i < cFilesToOpen; i++)
                {
                    string Target = Path.Combine(Folder, Path.GetFileName(rgpszFilesToOpen[i]));
                    if (!String.Equals(Path.GetFullPath(rgpszFilesToOpen[i]), Path.GetFullPath(Target), StringComparison.OrdinalIgnoreCase))
                        File.Copy(rgpszFilesToOpen[i], Target, true);
                    Targets.Add(Target);
                }
            }
            else
                return VSConstants.E_NOTIMPL;
            foreach (string Target in Targets)
                Parent.AddChild(CreateFileNode(Target));
            if (pResult != null && pResult.Length > 0)
                pResult[0] = VSADDRESULT.ADDRESULT_Success;
            return VSConstants.S_OK;
        }

        public int GetMkDocument(uint itemid, out string pbstrMkDocument) { throw new NotSupportedException(); }
        public int OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame) { throw new NotSupportedException(); }
        public int GetItemContext(uint itemid, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP) { throw new NotSupportedException(); }
        public int GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName) { throw new NotSupportedException(); }

        #endregion

        #region configurations and property pages

        protected virtual ConfigProvider CreateConfigProvider()
        {
            return new ConfigProvider(this);
        }

        public ConfigProvider ConfigProvider
        {
            get { return _ConfigProvider ?? (_ConfigProvider = CreateConfigProvider()); }
        }

        public int GetCfgProvider(out IVsCfgProvider ppCfgProvider)
        {
            ppCfgProvider = ConfigProvider;
            return VSConstants.S_OK;
        }

        protected virtual Guid[] GetConfigurationIndependentPropertyPages()
        {
            return new Guid[0];
        }

        protected virtual Guid[] GetConfigurationDependentPropertyPages()
        {
            return new Guid[0];
        }

        protected virtual Guid[] GetPriorityProjectDesignerPages()
        {
            return new Guid[0];
        }

        /// <summary>The property pages of the project (configuration independent, then dependent),
        /// as the host lists them in the project designer.</summary>
        public Guid[] GetPropertyPages()
        {
            return GetConfigurationIndependentPropertyPages().Concat(GetConfigurationDependentPropertyPages()).Distinct().ToArray();
        }

        #endregion

        #region building

        /// <summary>Called before every build of a configuration.</summary>
        public virtual void PrepareBuild(string config, bool cleanBuild)
        {
        }

        public virtual MSBuildResult Build(uint vsopts, string config, IVsOutputWindowPane output, string target)
        {
            throw new NotSupportedException();
        }

        protected virtual MSBuildResult InvokeMsBuild(string target)
        {
            throw new NotSupportedException();
        }

        /// <summary>Starts a build of the target in the configuration; uiThreadCallback gets the
        /// result when it ends.</summary>
        public virtual void BuildAsync(uint vsopts, string config, IVsOutputWindowPane output, string target, Action<MSBuildResult, string> uiThreadCallback)
        {
            PrepareBuild(config, target == "Clean" || target == "ReBuild");
            SetConfiguration(config);
            DoMSBuildSubmission(BuildKind.Async, target, uiThreadCallback);
        }

        /// <summary>Runs the target; the project overrides it, as MSBuild's engine does not run
        /// here (see MSBuildFile).</summary>
        protected internal virtual BuildSubmission DoMSBuildSubmission(BuildKind buildKind, string target, Action<MSBuildResult, string> uiThreadCallback)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

    /// <summary>The icons of a project's nodes, by index.</summary>
    public class ImageHandler
    {
        public ImageHandler()
        {
            ImageList = new System.Windows.Forms.ImageList();
        }

        public System.Windows.Forms.ImageList ImageList { get; private set; }

        public void AddImage(System.Drawing.Image image)
        {
            ImageList.Images.Add(image);
        }
    }

    /// <summary>Fills a template's tokens: each AddReplace pair is applied in the order added, so a
    /// token replaced once is not there for a later pair of the same token.</summary>
    public class TokenProcessor
    {
        private readonly List<KeyValuePair<string, string>> Replacements = new List<KeyValuePair<string, string>>();

        public void AddReplace(string token, string replacement)
        {
            Replacements.Add(new KeyValuePair<string, string>(token, replacement));
        }

        public void Reset()
        {
            Replacements.Clear();
        }

        public void UntokenFile(string source, string destination)
        {
            string Text = File.ReadAllText(source);
            foreach (var Pair in Replacements)
                Text = Text.Replace(Pair.Key, Pair.Value);
            string Folder = Path.GetDirectoryName(Path.GetFullPath(destination));
            Directory.CreateDirectory(Folder);
            File.WriteAllText(destination, Text);
        }
    }
}
