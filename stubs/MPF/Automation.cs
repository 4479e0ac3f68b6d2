// Stand-in for the managed project framework's automation objects
// (Microsoft.VisualStudio.Project.Automation): OAProject is a project's EnvDTE.Project, the item
// classes its EnvDTE.ProjectItem objects.
using System;

namespace Microsoft.VisualStudio.Project.Automation
{
    public class OAProject : EnvDTE.Project
    {
        public ProjectNode Project { get; protected set; }

        public global::System.String Name { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.String FileName { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean IsDirty { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Projects Collection { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DTE DTE { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Kind { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ProjectItems ProjectItems { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Properties Properties { get { throw new global::System.NotSupportedException(); } }
        public global::System.String UniqueName { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object Object { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object get_Extender(global::System.String ExtenderName) { throw new global::System.NotSupportedException(); }
        public global::System.Object ExtenderNames { get { throw new global::System.NotSupportedException(); } }
        public global::System.String ExtenderCATID { get { throw new global::System.NotSupportedException(); } }
        public global::System.String FullName { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean Saved { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ConfigurationManager ConfigurationManager { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Globals Globals { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ProjectItem ParentProjectItem { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.CodeModel CodeModel { get { throw new global::System.NotSupportedException(); } }
        public void SaveAs(global::System.String NewFileName) { throw new global::System.NotSupportedException(); }
        public void Save(global::System.String FileName) { throw new global::System.NotSupportedException(); }
        public void Delete() { throw new global::System.NotSupportedException(); }
    }

    public abstract class OAProjectItem<T> : EnvDTE.ProjectItem where T : HierarchyNode
    {
        public T Node { get; protected set; }

        public global::System.Boolean IsDirty { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::System.String get_FileNames(global::System.Int16 index) { throw new global::System.NotSupportedException(); }
        public global::System.Int16 FileCount { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Name { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ProjectItems Collection { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Properties Properties { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.DTE DTE { get { throw new global::System.NotSupportedException(); } }
        public global::System.String Kind { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ProjectItems ProjectItems { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean get_IsOpen(global::System.String ViewKind) { throw new global::System.NotSupportedException(); }
        public global::System.Object Object { get { throw new global::System.NotSupportedException(); } }
        public global::System.Object get_Extender(global::System.String ExtenderName) { throw new global::System.NotSupportedException(); }
        public global::System.Object ExtenderNames { get { throw new global::System.NotSupportedException(); } }
        public global::System.String ExtenderCATID { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean Saved { get { throw new global::System.NotSupportedException(); } set { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.ConfigurationManager ConfigurationManager { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.FileCodeModel FileCodeModel { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Document Document { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Project SubProject { get { throw new global::System.NotSupportedException(); } }
        public global::EnvDTE.Project ContainingProject { get { throw new global::System.NotSupportedException(); } }
        public global::System.Boolean SaveAs(global::System.String NewFileName) { throw new global::System.NotSupportedException(); }
        public global::EnvDTE.Window Open(global::System.String ViewKind) { throw new global::System.NotSupportedException(); }
        public void Remove() { throw new global::System.NotSupportedException(); }
        public void ExpandView() { throw new global::System.NotSupportedException(); }
        public void Save(global::System.String FileName) { throw new global::System.NotSupportedException(); }
        public void Delete() { throw new global::System.NotSupportedException(); }
    }

    public class OAFileItem : OAProjectItem<FileNode>
    {
    }

    public class OAFolderItem : OAProjectItem<FolderNode>
    {
    }

    public class OAReferenceItem : OAProjectItem<ReferenceNode>
    {
    }
}
