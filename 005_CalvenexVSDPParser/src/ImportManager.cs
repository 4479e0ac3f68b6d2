/*
 * Resolves and caches, per module, the modules it imports, following the public imports of
 * imported modules transitively. GetImports builds two lists once per module, one with all imports
 * and one without selective imports, both starting with the object module. The lists stay cached
 * until any scanned module gains or loses a statement.
 */
using System;
using System.Collections.Generic;

namespace Calvenex.VSDP.Parser
{
	public static class ImportManager
	{
		/// <summary>
		/// Each value holds two arrays: index 0 with selective imports, index 1 without them.
		/// </summary>
		private static Dictionary<Module, Module[][]> ImportList = new Dictionary<Module, Module[][]>();

		public static Module[] GetImports(Module Module, bool IncludeSelective = false)
		{
			Module[][] Retrieved;
			
			if (!ImportList.TryGetValue(Module, out Retrieved))
			{
				//Ensure the object module is first, will reduce number of parses required
				List<Module> All = new List<Module>();
				List<Module> NonSelective = new List<Module>();
				All = new List<Module>();
				
				All.Add(FileScopeManager.ObjectModule);
				NonSelective.Add(FileScopeManager.ObjectModule);
				
				// The starting module's own imports are taken whether public or not; every deeper
				// level passes PublicOnly as true.
				GetImportsInternal(All, NonSelective, Module, false, new HashSet<Module>());

				Retrieved = new Module[2][];
				Retrieved[0] = All.ToArray();
				Retrieved[1] = NonSelective.ToArray();
				
				ImportList.Add(Module, Retrieved);
			}
			
			if (!IncludeSelective)
			{
				return Retrieved[1];
			}
			else
			{
				return Retrieved[0];
			}
		}

		private static void GetImportsInternal(List<Module> Imports, List<Module> NonSelectiveImports, Module Module, bool PublicOnly, HashSet<Module> ScannedModules)
		{
			foreach (ImportStatement Import in Module.GetStatements(c => c.StatementType == StatementType.Import, true))
			{
				AppendImport(Import, Imports, NonSelectiveImports, Module, PublicOnly, ScannedModules);
			}
			// Any statement change in a scanned module drops every cached list, as the lists of the
			// modules importing it hold it too.
			Module.StatementAdded += Module_StatementAdded;
			Module.StatementRemoved +=Module_StatementRemoved;
		}

		private static void AppendImport(ImportStatement Import, List<Module> Imports, List<Module> NonSelectiveImports, Module Module, bool PublicOnly, HashSet<Module> ScannedModules)
		{
			//Check and see if the import is public, only obtain statements that are public
			if (PublicOnly)
			{
				if (Import.Modifiers.ContainsFlag(Modifier.Public) == false)
				{
					return;
				}
			}

			string ToImportString = (string)Import.ModuleImported;
			string PathForImport = PathManager.GetPathForImport(ToImportString);
			// Imports that match no file under the include paths are dropped without notice.
			if (PathForImport == null)
			{
				return;
			}

			Module Scope = FileScopeManager.GetScope(PathForImport, ParseStyle.Identifiers);

			// The shared set stops import cycles: a module reached again through another path or a
			// cycle is neither listed nor scanned again.
			if (ScannedModules.Contains(Scope))
				return;
			ScannedModules.Add(Scope);
			
			Imports.Add(Scope);

			// Selective imports still go to the full list and are still followed for their public
			// imports.
			if (Import.ImportType != ImportType.Selective)
			{
				NonSelectiveImports.Add(Scope);
			}

			GetImportsInternal(Imports, NonSelectiveImports, Scope, true, ScannedModules);
		}

		static void Module_StatementRemoved(IScope sender, IStatement Statement)
		{
			ImportList.Clear();
		}

		static void Module_StatementAdded(IScope sender, IStatement Statement)
		{
			ImportList.Clear();
		}
	}
}
