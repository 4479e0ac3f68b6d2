/*
 * Base class for command filters. Subclasses list the commands they accept and handle them, and
 * the class implements OLE Exec and QueryStatus on top of that list. Both methods match on group
 * GUID and command ID, pass anything unmatched to Next, and return not-supported when there is no
 * Next. AllowedTargets is exposed explicitly so subclasses keep it protected.
 */
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;

namespace VSDP.Common
{
	public abstract class VSDPCommandTarget : IVSDPCommandTarget, IOleCommandTarget
	{
		protected abstract int HandleCommand(VSDPCommand Command, uint CommandOptions, System.IntPtr Input, System.IntPtr Output);
		protected abstract VSDPCommand[] AcceptedCommands();
		protected abstract FilterTarget AllowedTargets { get; }
		FilterTarget IVSDPCommandTarget.AllowedTargets { get { return AllowedTargets; } }

		public IOleCommandTarget Next { get; set; }
		public HierarchyNode Owner { get; set; }

		public int Exec(ref System.Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, System.IntPtr pvaIn, System.IntPtr pvaOut)
		{
			VSDPCommand[] Accepted = AcceptedCommands();

			for (int i = 0; i < Accepted.Length; i++)
				if (Accepted[i].CommandContainer == pguidCmdGroup && Accepted[i].CommandID == nCmdID)
					return HandleCommand(Accepted[i], nCmdexecopt, pvaIn, pvaOut);

			if (Next != null)
			{
				// Passing a copy keeps the next target from changing the caller's GUID through the
				// ref.
				System.Guid pass = pguidCmdGroup;
				return Next.Exec(ref pass, nCmdID, nCmdexecopt, pvaIn, pvaOut);
			}
			return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
		}
		public int QueryStatus(ref System.Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, System.IntPtr pCmdText)
		{
			VSDPCommand[] Accepted = AcceptedCommands();
			bool Somewhere = false;

			// Every requested command the filter accepts is marked, and the loop runs over
			// prgCmds.Length rather than cCmds. If any command matched, Next is not asked about
			// the rest.
			for (int j = 0; j < Accepted.Length; j++)
				for (int i = 0; i < prgCmds.Length; i++)
					if (Accepted[j].CommandContainer == pguidCmdGroup &&
						Accepted[j].CommandID == prgCmds[i].cmdID)
					{
						prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
						Somewhere = true;
					}

			if (Somewhere)
				return VSConstants.S_OK;
			if (Next != null)
				return Next.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
			return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
		}
	}
}
