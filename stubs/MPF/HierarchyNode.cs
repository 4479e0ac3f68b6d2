// Stand-in for the managed project framework's hierarchy nodes (Microsoft.VisualStudio.Project):
// HierarchyNode, ProjectNode, FileNode, FolderNode, ReferenceNode, ProjectReferenceNode, ProjectElement, TokenProcessor. No
// registry serves that framework; this keeps the node tree of a project in memory.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    public abstract class HierarchyNode : IVsHierarchy
    {
        /// <summary>The project this node belongs to.</summary>
        public virtual ProjectNode ProjectMgr { get; set; }

        /// <summary>The node above this one in the tree (null for a project).</summary>
        public HierarchyNode Parent { get; set; }

        /// <summary>The project file item behind this node.</summary>
        public ProjectElement ItemNode { get; set; }

        private readonly List<HierarchyNode> ChildNodes = new List<HierarchyNode>();

        public IEnumerable<HierarchyNode> Children { get { return ChildNodes; } }

        public virtual void AddChild(HierarchyNode node)
        {
            if (node.Parent != null)
                node.Parent.ChildNodes.Remove(node);
            node.Parent = this;
            ChildNodes.Add(node);
        }

        /// <summary>The automation (EnvDTE) object for this node.</summary>
        public virtual object GetAutomationObject()
        {
            return null;
        }

        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.SetSite(global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.GetSite(out global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.QueryClose(out global::System.Int32 pfCanClose) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.Close() { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.GetGuidProperty(global::System.UInt32 itemid, global::System.Int32 propid, out global::System.Guid pguid) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.SetGuidProperty(global::System.UInt32 itemid, global::System.Int32 propid, ref global::System.Guid rguid) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.GetProperty(global::System.UInt32 itemid, global::System.Int32 propid, out global::System.Object pvar) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.SetProperty(global::System.UInt32 itemid, global::System.Int32 propid, global::System.Object var) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.GetNestedHierarchy(global::System.UInt32 itemid, ref global::System.Guid iidHierarchyNested, out global::System.IntPtr ppHierarchyNested, out global::System.UInt32 pitemidNested) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.GetCanonicalName(global::System.UInt32 itemid, out global::System.String pbstrName) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.ParseCanonicalName(global::System.String pszName, out global::System.UInt32 pitemid) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.Unused0() { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.AdviseHierarchyEvents(global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchyEvents pEventSink, out global::System.UInt32 pdwCookie) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.UnadviseHierarchyEvents(global::System.UInt32 dwCookie) { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.Unused1() { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.Unused2() { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.Unused3() { throw new global::System.NotSupportedException(); }
        global::System.Int32 global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy.Unused4() { throw new global::System.NotSupportedException(); }
    }

    public interface IReferenceContainer
    {
        IList<ReferenceNode> EnumReferences();
    }

    public abstract class ProjectNode : HierarchyNode
    {
        public override ProjectNode ProjectMgr { get { return this; } set { } }

        public abstract IReferenceContainer GetReferenceContainer();

        public abstract string GetProjectProperty(string propertyName, bool resetCache);

        public string GetProjectProperty(string propertyName)
        {
            return GetProjectProperty(propertyName, true);
        }

        /// <summary>The folder holding the project file, without a trailing separator.</summary>
        public virtual string ProjectFolder { get; set; }

        private TokenProcessor Processor;

        /// <summary>The token replacements applied to files made from templates.</summary>
        public TokenProcessor FileTemplateProcessor
        {
            get { return Processor ?? (Processor = new TokenProcessor()); }
        }

        /// <summary>Writes the target file from the template, its tokens replaced.</summary>
        public virtual void AddFileFromTemplate(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            File.WriteAllText(target, FileTemplateProcessor.Replace(File.ReadAllText(source)));
        }

        /// <summary>The path of a file relative to the project folder (as a project item holds it).</summary>
        public string GetRelativePath(string file)
        {
            var Folder = Path.GetFullPath(ProjectFolder + "\\").TrimEnd('\\', '/');
            var Full = Path.GetFullPath(file);
            return Full.StartsWith(Folder, StringComparison.OrdinalIgnoreCase) ? Full.Substring(Folder.Length).TrimStart('\\', '/') : Full;
        }

        public virtual FileNode CreateFileNode(ProjectElement item)
        {
            return new FileNode { ProjectMgr = this, ItemNode = item };
        }

        public FileNode CreateFileNode(string file)
        {
            return CreateFileNode(new ProjectElement(this, GetRelativePath(file)));
        }

        public virtual FolderNode CreateFolderNode(string path)
        {
            return new FolderNode { ProjectMgr = this, ItemNode = new ProjectElement(this, GetRelativePath(path)) };
        }

        /// <summary>Finds or makes the folder nodes down to the given folder; returns the deepest
        /// one, the project itself for the project folder.</summary>
        public HierarchyNode CreateFolderNodes(string path)
        {
            HierarchyNode Current = this;
            var Relative = GetRelativePath(path);
            var Walked = "";
            foreach (var Part in Relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Walked = Walked.Length == 0 ? Part : Walked + "\\" + Part;
                HierarchyNode Next = null;
                foreach (var Child in Current.Children)
                    if (Child is FolderNode && string.Equals(Child.ItemNode.Include, Walked, StringComparison.OrdinalIgnoreCase))
                        Next = Child;
                if (Next == null)
                {
                    Next = CreateFolderNode(Path.Combine(ProjectFolder, Walked));
                    Current.AddChild(Next);
                }
                Current = Next;
            }
            return Current;
        }
    }

    /// <summary>A project file item: its Include, relative to the project folder.</summary>
    public class ProjectElement
    {
        private readonly ProjectNode Project;

        public ProjectElement(ProjectNode project, string include)
        {
            Project = project;
            Include = include;
        }

        public string Include { get; private set; }

        public string GetFullPathForElement()
        {
            return Path.GetFullPath(Path.Combine(Project.ProjectFolder, Include));
        }
    }

    /// <summary>Replaces the tokens registered with AddReplace in a template's text.</summary>
    public class TokenProcessor
    {
        private readonly Dictionary<string, string> Replacements = new Dictionary<string, string>();

        public void AddReplace(string token, string replacement)
        {
            Replacements[token] = replacement;
        }

        public string Replace(string text)
        {
            foreach (var Pair in Replacements)
                text = text.Replace(Pair.Key, Pair.Value);
            return text;
        }
    }

    public class FileNode : HierarchyNode
    {
    }

    public class FolderNode : HierarchyNode
    {
    }

    public abstract class ReferenceNode : HierarchyNode
    {
    }

    public class ProjectReferenceNode : ReferenceNode
    {
    }
}
