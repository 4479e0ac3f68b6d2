/*
 * Identifies a Visual Studio command as a pair of command-set GUID and numeric ID, so commands
 * from the 97 and 2K standard sets and from any other set can be held in one type. The enum
 * constructors and implicit conversions fill in the matching standard-set GUID. The comparison
 * operators against an enum value check both the GUID and the ID, so a 2K enum never equals a
 * 97-set command that shares its number.
 */
using System;
using Microsoft.VisualStudio;

namespace VSDP.Common
{
	public struct VSDPCommand
	{
		public readonly Guid CommandContainer;
		public readonly uint CommandID;
		public VSDPCommand(Guid CommandContainer, uint CommandID)
		{
			this.CommandContainer = CommandContainer;
			this.CommandID = CommandID;
		}
		public VSDPCommand(VSConstants.VSStd2KCmdID Command)
		{
			this.CommandContainer = VSConstants.CMDSETID.StandardCommandSet2K_guid;
			this.CommandID = (uint)Command;
		}
		public VSDPCommand(VSConstants.VSStd97CmdID Command)
		{
			this.CommandContainer = VSConstants.CMDSETID.StandardCommandSet97_guid;
			this.CommandID = (uint)Command;
		}
		/// <summary>
		/// Casts the ID without checking the GUID, so callers should first confirm the command
		/// belongs to the 97 set; AsStd2k works the same way for the 2K set.
		/// </summary>
		public VSConstants.VSStd97CmdID AsStd97()
		{
			return (VSConstants.VSStd97CmdID)CommandID;
		}
		public VSConstants.VSStd2KCmdID AsStd2k()
		{
			return (VSConstants.VSStd2KCmdID)CommandID;
		}
		public static bool operator ==(VSDPCommand First, VSConstants.VSStd97CmdID Second)
		{
			return First.CommandContainer == VSConstants.CMDSETID.StandardCommandSet97_guid && First.CommandID == (uint)Second;
		}

		public static bool operator !=(VSDPCommand First, VSConstants.VSStd97CmdID Second)
		{
			return First.CommandContainer != VSConstants.CMDSETID.StandardCommandSet97_guid || First.CommandID != (uint)Second;
		}
		public static bool operator ==(VSDPCommand First, VSConstants.VSStd2KCmdID Second)
		{
			return First.CommandContainer == VSConstants.CMDSETID.StandardCommandSet2K_guid && First.CommandID == (uint)Second;
		}

		public static bool operator !=(VSDPCommand First, VSConstants.VSStd2KCmdID Second)
		{
			return First.CommandContainer != VSConstants.CMDSETID.StandardCommandSet2K_guid || First.CommandID != (uint)Second;
		}

		public static bool operator ==(VSDPCommand First, VSDPCommand Second)
		{
			return First.CommandID == Second.CommandID && First.CommandContainer == Second.CommandContainer;
		}

		public static bool operator !=(VSDPCommand First, VSDPCommand Second)
		{
			return First.CommandID != Second.CommandID || First.CommandContainer != Second.CommandContainer;
		}

		public static implicit operator VSDPCommand(VSConstants.VSStd2KCmdID Command)
		{
			return new VSDPCommand(Command);
		}

		public static implicit operator VSDPCommand(VSConstants.VSStd97CmdID Command)
		{
			return new VSDPCommand(Command);
		}

		/// <summary>
		/// XOR of both parts keeps hashing consistent with ==, which compares both parts.
		/// </summary>
		public override int GetHashCode()
		{
			return CommandContainer.GetHashCode() ^ CommandID.GetHashCode();
		}

		/// <summary>
		/// Equals also accepts either boxed enum kind, so a command equals such an enum when the
		/// GUID matches that enum's set and the IDs agree.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is VSDPCommand)
				return this == (VSDPCommand)obj;
			if (obj is VSConstants.VSStd97CmdID)
				return this == (VSConstants.VSStd97CmdID)obj;
			if (obj is VSConstants.VSStd2KCmdID)
				return this == (VSConstants.VSStd2KCmdID)obj;
			return false;

		}
	}
}
