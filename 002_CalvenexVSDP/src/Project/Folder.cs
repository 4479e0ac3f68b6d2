/*
 * A project-tree folder node and a helper that offer Visual Studio commands to the command targets
 * known to DocumentListener before falling back to the base FolderNode handling. A folder
 * registers itself with DocumentListener when it is constructed. If any target supports a command
 * for FilterTarget.Folder, the node reports that command as supported and enabled. Execution goes
 * to DocumentListener first and reaches the base class only when dispatch returns false.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using VSDP.Common;

namespace Calvenex.VSDP.Project
{
  public class VSDPFolder : FolderNode
  {
    public VSDPFolder(ProjectNode Node, string RelativePath, ProjectElement Element)
      : base(Node, RelativePath, Element)
    {
      global::VSDP.Common.DocumentListener.AddNode(this);
    }

    #region overridden methods
    protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
    {
      // Once a target claims the command, the base class status is not consulted.
      if (CommandHelper.ShouldDispatchCommand(cmdGroup, cmd, FilterTarget.Folder, this))
      {
        result = QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
        return VSConstants.S_OK;
      }

      return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
    }
    protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
      if (CommandHelper.DispatchCommand(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut, FilterTarget.Folder, true, this))
        return VSConstants.S_OK;

      return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
    }
    #endregion
  }

  /// <summary>
  /// This is a helper class used for dispatching commands to VSDP commandtargets
  /// </summary>
  static class CommandHelper
  {
    /// <summary>
    /// True when the query yields at least one target.
    /// </summary>
    internal static bool ShouldDispatchCommand(Guid CommandGroup, uint CommandID, FilterTarget Target, HierarchyNode Parent)
    {
      return DocumentListener.QueryTargetsSupportingCommand(CommandGroup, CommandID, Target, true, Parent).Count() > 0;
    }
    internal static bool DispatchCommand(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, FilterTarget Target, bool SingleOnly = true, HierarchyNode Parent = null)
    {
      // cmdGroup is a by-value parameter, so the ref passes a local copy and the caller's Guid is
      // unchanged.
      return DocumentListener.DispatchMessage(ref cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut, Target, SingleOnly, Parent);
    }
  }
}
