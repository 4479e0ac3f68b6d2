// Stand-in for the managed project framework's hierarchy nodes (Microsoft.VisualStudio.Project):
// HierarchyNode, FileNode, FolderNode, the reference container, ReferenceNode and
// ProjectReferenceNode. No registry serves that framework; this keeps the node tree of a project in
// memory, each file, folder and reference node over its item of the project file, and answers
// Visual Studio's IVsUIHierarchy calls from that tree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    /// <summary>What QueryStatusOnNode reports for a command (the OLECMDF flags).</summary>
    [Flags]
    public enum QueryStatusResult
    {
        NOTSUPPORTED = 0,
        SUPPORTED = 1,
        ENABLED = 2
    }

    public abstract class HierarchyNode : IVsUIHierarchy
    {
        internal const uint RootId = 0xFFFFFFFE;
        internal const uint NilId = 0xFFFFFFFF;
        /// <summary>OLECMDERR_E_NOTSUPPORTED: the node does not handle the command.</summary>
        internal const int CommandNotSupported = unchecked((int)0x80040100);

        private readonly List<HierarchyNode> Children = new List<HierarchyNode>();
        private OleServiceProvider _OleServiceProvider;

        protected HierarchyNode()
        {
        }

        protected HierarchyNode(ProjectNode Root, ProjectElement Element)
        {
            ProjectMgr = Root;
            ItemNode = Element;
            ID = Root.NextItemId();
        }

        /// <summary>The project this node belongs to.</summary>
        public virtual ProjectNode ProjectMgr { get; set; }
        public HierarchyNode Parent { get; private set; }
        public ProjectElement ItemNode { get; protected internal set; }
        public uint ID { get; protected set; }

        /// <summary>The full path of the file or folder this node stands for.</summary>
        public virtual string Url { get { return ItemNode == null ? null : ItemNode.GetFullPathForElement(); } }
        public virtual string Caption { get { return Path.GetFileName(Url.TrimEnd('\\', '/')); } }

        public IEnumerable<HierarchyNode> AllChildren { get { return Children.ToList(); } }

        /// <summary>The index of the node's icon in the project's ImageHandler list; -1 for none.</summary>
        public virtual int ImageIndex { get { return -1; } }

        public OleServiceProvider OleServiceProvider
        {
            get { return _OleServiceProvider ?? (_OleServiceProvider = new OleServiceProvider()); }
        }

        public virtual void AddChild(HierarchyNode Node)
        {
            if (Node.Parent == this)
                return;
            Node.Parent = this;
            Children.Add(Node);
        }

        /// <summary>This node and every node under it.</summary>
        public IEnumerable<HierarchyNode> Descendants()
        {
            yield return this;
            foreach (var Child in Children.ToList())
                foreach (var Node in Child.Descendants())
                    yield return Node;
        }

        /// <summary>The automation (EnvDTE) object for this node.</summary>
        public virtual object GetAutomationObject()
        {
            return null;
        }

        public virtual object GetService(Type type)
        {
            return ProjectMgr == null || ProjectMgr.Site == null ? null : ProjectMgr.Site.GetService(type);
        }

        public virtual int GetGuidProperty(int propid, out Guid guid)
        {
            guid = Guid.Empty;
            return VSConstants.E_NOTIMPL;
        }

        protected virtual bool CanDeleteItem(__VSDELETEITEMOPERATION deleteOperation)
        {
            return false;
        }

        protected virtual int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
        {
            return CommandNotSupported;
        }

        protected virtual int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return CommandNotSupported;
        }

        #region IVsUIHierarchy: the host's calls, answered by the node of the item id

        private HierarchyNode NodeOf(uint itemid)
        {
            return ProjectMgr == null ? null : ProjectMgr.NodeFromItemId(itemid);
        }

        public int ExecCommand(uint itemid, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            var Node = NodeOf(itemid);
            return Node == null ? VSConstants.E_INVALIDARG : Node.ExecCommandOnNode(pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        public int GetProperty(uint itemid, int propid, out object pvar)
        {
            pvar = null;
            var Node = NodeOf(itemid);
            if (Node == null)
                return VSConstants.E_INVALIDARG;
            switch ((__VSHPROPID)propid)
            {
                case __VSHPROPID.VSHPROPID_Name:
                    pvar = Node.Caption;
                    break;
                case __VSHPROPID.VSHPROPID_SaveName:
                    pvar = Node.Url;
                    break;
                case __VSHPROPID.VSHPROPID_ExtObject:
                    pvar = Node.GetAutomationObject();
                    break;
                // Any other property id gives E_NOTIMPL here; the MPF HierarchyNode answers many
                // more, such as the parent, first child and next sibling ids the host walks the
                // tree by.
                default:
                    return VSConstants.E_NOTIMPL;
            }
            return VSConstants.S_OK;
        }

        public int ParseCanonicalName(string pszName, out uint pitemid)
        {
            var Node = ProjectMgr == null ? null : ProjectMgr.FindNodeByPath(pszName);
            pitemid = Node == null ? NilId : Node.ID;
            return Node == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public virtual int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp) { throw new NotSupportedException(); }
        /// <summary>
        /// GetSite, QueryStatusCommand, GetGuidProperty, GetCanonicalName, SetGuidProperty and
        /// SetProperty throw NotSupportedException in this stub; the MPF HierarchyNode answers
        /// them, for instance routing QueryStatusCommand to the node's QueryStatusOnNode.
        /// </summary>
        public int GetSite(out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP) { throw new NotSupportedException(); }
        public int QueryStatusCommand(uint itemid, ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText) { throw new NotSupportedException(); }
        public int GetGuidProperty(uint itemid, int propid, out Guid pguid) { throw new NotSupportedException(); }
        public int GetCanonicalName(uint itemid, out string pbstrName) { throw new NotSupportedException(); }
        public int QueryClose(out int pfCanClose) { pfCanClose = 1; return VSConstants.S_OK; }
        public virtual int Close() { return VSConstants.S_OK; }
        public int SetGuidProperty(uint itemid, int propid, ref Guid rguid) { throw new NotSupportedException(); }
        public int SetProperty(uint itemid, int propid, object var) { throw new NotSupportedException(); }
        public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested) { ppHierarchyNested = IntPtr.Zero; pitemidNested = NilId; return VSConstants.E_FAIL; }
        /// <summary>
        /// This stub keeps no sink and always returns cookie 0, so no hierarchy event reaches the
        /// caller; the MPF class stores the sink and returns a cookie for it.
        /// </summary>
        public int AdviseHierarchyEvents(IVsHierarchyEvents pEventSink, out uint pdwCookie) { pdwCookie = 0; return VSConstants.S_OK; }
        public int UnadviseHierarchyEvents(uint dwCookie) { return VSConstants.S_OK; }
        public int Unused0() { throw new NotSupportedException(); }
        public int Unused1() { throw new NotSupportedException(); }
        public int Unused2() { throw new NotSupportedException(); }
        public int Unused3() { throw new NotSupportedException(); }
        public int Unused4() { throw new NotSupportedException(); }

        #endregion
    }

    /// <summary>Services a node hands out through callbacks; none is asked for here.</summary>
    public class OleServiceProvider
    {
        public delegate object ServiceCreatorCallback(Type serviceType);

        /// <summary>
        /// The callback is dropped in this stub, so no service added here can be got back; the MPF
        /// OleServiceProvider keeps it and calls it when the service is first asked for.
        /// </summary>
        public void AddService(Type serviceType, ServiceCreatorCallback callback, bool shouldDisposeServiceInstance)
        {
        }
    }

    public class FileNode : HierarchyNode
    {
        public FileNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public virtual string FileName { get { return Path.GetFileName(Url); } }

        public override object GetAutomationObject()
        {
            return new OAFileItem((OAProject)ProjectMgr.GetAutomationObject(), this);
        }
    }

    /// <summary>A folder: its item is a Folder item of the file, or a virtual one for a folder
    /// known only from the files in it.</summary>
    public class FolderNode : HierarchyNode
    {
        public FolderNode(ProjectNode root, string relativePath, ProjectElement element)
            : base(root, element ?? root.BuildProject.CreateVirtualItem(ProjectFileConstants.Folder, relativePath))
        {
        }

        public override object GetAutomationObject()
        {
            return new OAFolderItem((OAProject)ProjectMgr.GetAutomationObject(), this);
        }
    }

    public interface IReferenceContainer
    {
        IList<ReferenceNode> EnumReferences();
    }

    /// <summary>The "References" node under the project: it holds the project's reference nodes.</summary>
    public class ReferenceContainerNode : HierarchyNode, IReferenceContainer
    {
        public ReferenceContainerNode(ProjectNode root)
            : base(root, null)
        {
        }

        public override string Url { get { return null; } }
        public override string Caption { get { return "References"; } }

        public IList<ReferenceNode> EnumReferences()
        {
            return AllChildren.OfType<ReferenceNode>().ToList();
        }
    }

    public abstract class ReferenceNode : HierarchyNode
    {
        protected ReferenceNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public override object GetAutomationObject()
        {
            return new OAReferenceItem((OAProject)ProjectMgr.GetAutomationObject(), this);
        }
    }

    /// <summary>A ProjectReference item: another project of the solution this one builds against;
    /// its Url is that project's file.</summary>
    public class ProjectReferenceNode : ReferenceNode
    {
        public ProjectReferenceNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public override string Caption
        {
            get { return ItemNode.GetMetadata(ProjectFileConstants.Name) ?? Path.GetFileNameWithoutExtension(Url); }
        }
    }
}
