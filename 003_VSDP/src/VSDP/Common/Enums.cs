/*
 * Choices for compiler kind, build output kind and debugger; VSDPOptions stores the Compiler and
 * DebuggerUsed values.
 */
using System;

namespace VSDP.Common
{
    public enum Compiler
    {
        Dmd,
        DmdEquivalent,
        GDC
    }

    public enum BuildType
    {
        DLL,
        Library,
        Executable,
        Console
    }

	public enum DebuggerUsed
	{
		None,
		Mago,
		cv2pdb
	}
}
