// Stand-in for the managed project framework's automation objects
// (Microsoft.VisualStudio.Project.Automation): OAProject is a project's EnvDTE.Project, the item
// classes its EnvDTE.ProjectItem objects, OAVSProject its VSLangProj.VSProject. Each answers from
// its node; members nothing in this project calls throw NotSupportedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.VisualStudio.Project.Automation
{
    public class OAProject : EnvDTE.Project
    {
        public OAProject(ProjectNode project)
        {
            Project = project;
        }

        public ProjectNode Project { get; protected set; }

        public string Name { get { return Project.Caption; } set { throw new NotSupportedException(); } }
        public string FileName { get { return Project.ProjectFile; } }
        public string FullName { get { return Project.ProjectFile; } }
        /// <summary>The project file's full path: unique among the solution's projects.</summary>
        public string UniqueName { get { return Project.ProjectFile; } }
        public string Kind { get { return Project.ProjectGuid.ToString("B"); } }
        public EnvDTE.ProjectItems ProjectItems { get { return new OAProjectItems(this, Project); } }

        public bool IsDirty { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public bool Saved { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Save throws in this stub; in the MPF it saves the project file.
        /// </summary>
        public void Save(string FileName) { throw new NotSupportedException(); }
        public void SaveAs(string NewFileName) { throw new NotSupportedException(); }
        public EnvDTE.Projects Collection { get { throw new NotSupportedException(); } }
        /// <summary>
        /// DTE throws in this stub, unlike the MPF OAProject, which returns the DTE service from
        /// the project's site.
        /// </summary>
        public EnvDTE.DTE DTE { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Properties throws here, while the MPF OAProject returns the project node's properties.
        /// </summary>
        public EnvDTE.Properties Properties { get { throw new NotSupportedException(); } }
        public object Object { get { throw new NotSupportedException(); } }
        public object get_Extender(string ExtenderName) { throw new NotSupportedException(); }
        public object ExtenderNames { get { throw new NotSupportedException(); } }
        public string ExtenderCATID { get { throw new NotSupportedException(); } }
        public EnvDTE.ConfigurationManager ConfigurationManager { get { throw new NotSupportedException(); } }
        public EnvDTE.Globals Globals { get { throw new NotSupportedException(); } }
        public EnvDTE.ProjectItem ParentProjectItem { get { throw new NotSupportedException(); } }
        public EnvDTE.CodeModel CodeModel { get { throw new NotSupportedException(); } }
        public void Delete() { throw new NotSupportedException(); }
    }

    /// <summary>The items under a project or folder node: files and folders (references are not
    /// project items).</summary>
    public class OAProjectItems : EnvDTE.ProjectItems
    {
        private readonly OAProject Owner;
        private readonly HierarchyNode Node;

        public OAProjectItems(OAProject Owner, HierarchyNode Node)
        {
            this.Owner = Owner;
            this.Node = Node;
        }

        private List<EnvDTE.ProjectItem> Items
        {
            get
            {
                return Node.AllChildren.Where(n => n is FileNode || n is FolderNode)
                    .Select(n => (EnvDTE.ProjectItem)n.GetAutomationObject()).ToList();
            }
        }

        public int Count { get { return Items.Count; } }
        public EnvDTE.Project ContainingProject { get { return Owner; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }

        /// <summary>By 1-based index or by name.</summary>
        public EnvDTE.ProjectItem Item(object index)
        {
            if (index is int)
                return Items[(int)index - 1];
            return Items.FirstOrDefault(i => String.Equals(i.Name, index as string, StringComparison.OrdinalIgnoreCase));
        }

        public object Parent { get { throw new NotSupportedException(); } }
        public EnvDTE.DTE DTE { get { throw new NotSupportedException(); } }
        public string Kind { get { throw new NotSupportedException(); } }
        public EnvDTE.ProjectItem AddFromFile(string FileName) { throw new NotSupportedException(); }
        public EnvDTE.ProjectItem AddFromTemplate(string FileName, string Name) { throw new NotSupportedException(); }
        public EnvDTE.ProjectItem AddFromDirectory(string Directory) { throw new NotSupportedException(); }
        public EnvDTE.ProjectItem AddFolder(string Name, string Kind) { throw new NotSupportedException(); }
        public EnvDTE.ProjectItem AddFromFileCopy(string FilePath) { throw new NotSupportedException(); }
    }

    public abstract class OAProjectItem<T> : EnvDTE.ProjectItem where T : HierarchyNode
    {
        protected OAProjectItem(OAProject project, T node)
        {
            Project = project;
            Node = node;
        }

        public T Node { get; protected set; }
        public OAProject Project { get; private set; }

        public string Name { get { return Node.Caption; } set { throw new NotSupportedException(); } }
        public short FileCount { get { return 1; } }

        /// <summary>The item's full path (index 1; items have one file).</summary>
        public string get_FileNames(short index)
        {
            return Node.Url;
        }

        public EnvDTE.Project ContainingProject { get { return Project; } }
        public EnvDTE.ProjectItems ProjectItems { get { return new OAProjectItems(Project, Node); } }
        /// <summary>
        /// Gives an empty collection in this stub, so a folder has no properties. The MPF item
        /// instead exposes its node's property page values, such as FullPath.
        /// </summary>
        public virtual EnvDTE.Properties Properties { get { return new OAProperties(this, new Dictionary<string, object>()); } }
        public virtual string Kind { get { throw new NotSupportedException(); } }

        public bool IsDirty { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.ProjectItems Collection { get { throw new NotSupportedException(); } }
        public EnvDTE.DTE DTE { get { throw new NotSupportedException(); } }
        public bool get_IsOpen(string ViewKind) { throw new NotSupportedException(); }
        public object Object { get { throw new NotSupportedException(); } }
        public object get_Extender(string ExtenderName) { throw new NotSupportedException(); }
        public object ExtenderNames { get { throw new NotSupportedException(); } }
        public string ExtenderCATID { get { throw new NotSupportedException(); } }
        public bool Saved { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.ConfigurationManager ConfigurationManager { get { throw new NotSupportedException(); } }
        public EnvDTE.FileCodeModel FileCodeModel { get { throw new NotSupportedException(); } }
        public EnvDTE.Document Document { get { throw new NotSupportedException(); } }
        public EnvDTE.Project SubProject { get { throw new NotSupportedException(); } }
        public bool SaveAs(string NewFileName) { throw new NotSupportedException(); }
        public EnvDTE.Window Open(string ViewKind) { throw new NotSupportedException(); }
        public void Remove() { throw new NotSupportedException(); }
        public void ExpandView() { throw new NotSupportedException(); }
        public void Save(string FileName) { throw new NotSupportedException(); }
        public void Delete() { throw new NotSupportedException(); }
    }

    public class OAFileItem : OAProjectItem<FileNode>
    {
        public OAFileItem(OAProject project, FileNode node)
            : base(project, node)
        {
        }

        public override string Kind { get { return EnvDTE.Constants.vsProjectItemKindPhysicalFile; } }

        /// <summary>BuildAction is the item's type in the project file (Compile, Content...).</summary>
        public override EnvDTE.Properties Properties
        {
            get
            {
                // Only BuildAction exists in this stub; the MPF file item also exposes properties
                // such as FileName and FullPath from the node's property page.
                return new OAProperties(this, new Dictionary<string, object> { { "BuildAction", Node.ItemNode.ItemName } });
            }
        }
    }

    public class OAFolderItem : OAProjectItem<FolderNode>
    {
        public OAFolderItem(OAProject project, FolderNode node)
            : base(project, node)
        {
        }

        public override string Kind { get { return EnvDTE.Constants.vsProjectItemKindPhysicalFolder; } }
    }

    /// <summary>A reference; for a project reference, FileNames[1] is the referenced project file.</summary>
    public class OAReferenceItem : OAProjectItem<ReferenceNode>
    {
        public OAReferenceItem(OAProject project, ReferenceNode node)
            : base(project, node)
        {
        }
    }

    /// <summary>An item's properties, read when asked.</summary>
    public class OAProperties : EnvDTE.Properties
    {
        private readonly object Owner;
        private readonly List<OAProperty> Items;

        public OAProperties(object Owner, Dictionary<string, object> Values)
        {
            this.Owner = Owner;
            Items = Values.Select(v => new OAProperty(this, v.Key, v.Value)).ToList();
        }

        public int Count { get { return Items.Count; } }
        public object Parent { get { return Owner; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }

        /// <summary>By name (null when the item has no such property) or by 1-based index.</summary>
        public EnvDTE.Property Item(object index)
        {
            if (index is int)
                return Items[(int)index - 1];
            return Items.FirstOrDefault(p => String.Equals(p.Name, index as string, StringComparison.OrdinalIgnoreCase));
        }

        public object Application { get { throw new NotSupportedException(); } }
        public EnvDTE.DTE DTE { get { throw new NotSupportedException(); } }
    }

    public class OAProperty : EnvDTE.Property
    {
        private readonly OAProperties Owner;

        public OAProperty(OAProperties Owner, string Name, object Value)
        {
            this.Owner = Owner;
            this.Name = Name;
            this.Value = Value;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
        public EnvDTE.Properties Parent { get { return Owner; } }
        public EnvDTE.Properties Collection { get { return Owner; } }

        public void let_Value(object lppvReturn) { Value = lppvReturn; }
        public object get_IndexedValue(object Index1, object Index2, object Index3, object Index4) { throw new NotSupportedException(); }
        public void set_IndexedValue(object Index1, object Index2, object Index3, object Index4, object value) { throw new NotSupportedException(); }
        public short NumIndices { get { throw new NotSupportedException(); } }
        public object Application { get { throw new NotSupportedException(); } }
        public object Object { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.DTE DTE { get { throw new NotSupportedException(); } }
    }

    /// <summary>The project's VSLangProj.VSProject: its Project is the project's automation object.</summary>
    public class OAVSProject : VSLangProj.VSProject
    {
        private readonly ProjectNode Node;

        public OAVSProject(ProjectNode project)
        {
            Node = project;
        }

        public EnvDTE.Project Project { get { return (EnvDTE.Project)Node.GetAutomationObject(); } }

        /// <summary>
        /// References throws here, unlike the MPF OAVSProject, which returns the project's
        /// reference collection.
        /// </summary>
        public VSLangProj.References References { get { throw new NotSupportedException(); } }
        public VSLangProj.BuildManager BuildManager { get { throw new NotSupportedException(); } }
        public EnvDTE.DTE DTE { get { throw new NotSupportedException(); } }
        public EnvDTE.ProjectItem WebReferencesFolder { get { throw new NotSupportedException(); } }
        public string TemplatePath { get { throw new NotSupportedException(); } }
        public bool WorkOffline { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public VSLangProj.Imports Imports { get { throw new NotSupportedException(); } }
        public VSLangProj.VSProjectEvents Events { get { throw new NotSupportedException(); } }
        public EnvDTE.ProjectItem CreateWebReferencesFolder() { throw new NotSupportedException(); }
        public EnvDTE.ProjectItem AddWebReference(string bstrUrl) { throw new NotSupportedException(); }
        public void Refresh() { throw new NotSupportedException(); }
        public void CopyProject(string bstrDestFolder, string bstrDestUNCPath, VSLangProj.prjCopyProjectOption copyProjectOption, string bstrUsername, string bstrPassword) { throw new NotSupportedException(); }
        public void Exec(VSLangProj.prjExecCommand command, int bSuppressUI, object varIn, out object pVarOut) { throw new NotSupportedException(); }
        public void GenerateKeyPairFiles(string strPublicPrivateFile, string strPublicOnlyFile) { throw new NotSupportedException(); }
        public string GetUniqueFilename(object pDispatch, string bstrRoot, string bstrDesiredExt) { throw new NotSupportedException(); }
    }
}
