/*
 * Maps Modifier names to enum values through a dictionary built once from the enum. Parse throws
 * for unknown names, while TryParse returns Modifier.Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvenex.VSDP.Parser
{
	public static class ModifierHelper
	{
		static Dictionary<string, Modifier> CachedModNames = Enum.GetValues(typeof(Modifier)).Cast<Modifier>().ToDictionary((c) => c.ToString());

		public static Modifier Parse(string ModifierName)
		{
			return CachedModNames[ModifierName];
		}

		public static Modifier TryParse(string ModifierName)
		{
			Modifier Result;

			if (CachedModNames.TryGetValue(ModifierName, out Result))
				return Result;
			return Modifier.Unknown;
		}
	}
}
