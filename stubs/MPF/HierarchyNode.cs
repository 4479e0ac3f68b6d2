// Stand-in for the managed project framework's hierarchy nodes (Microsoft.VisualStudio.Project):
// HierarchyNode, ProjectNode, FileNode, FolderNode, ReferenceNode, ProjectReferenceNode. No
// registry serves that framework; this keeps the node tree of a project in memory.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    public abstract class HierarchyNode : IVsHierarchy
    {
        /// <summary>The project this node belongs to.</summary>
        public virtual ProjectNode ProjectMgr { get; set; }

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
