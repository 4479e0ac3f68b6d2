/*
 * Maps each BuildType value to the file extension of its output. Executable and Console both give
 * "exe", and any other value throws an ArgumentException.
 */
using System;

namespace VSDP.Common
{
	public static class CompilerExtensions
	{
		public static string GetExtension(this BuildType BuildType)
		{
			switch (BuildType)
			{
				case VSDP.Common.BuildType.Executable:
				case VSDP.Common.BuildType.Console:
					return "exe";
				case VSDP.Common.BuildType.DLL:
					return "dll";
				case VSDP.Common.BuildType.Library:
					return "lib";
				default: throw new ArgumentException("Unknown BuildType value of '" + BuildType.ToString() + "'.", "BuildType");
			}
		}
	}
}
