/*
 * Finds the D compiler through the Path environment variable and keeps the list of include folders
 * that imports are resolved against. The static constructor runs once, fills DefaultIncludes with
 * the runtime and standard library source folders found above the compiler, and seeds Includes
 * with them. AppendIncludePath adds more folders, and GetPathForImport searches them in the order
 * added. Stored include paths are absolute, trimmed and lowercased, so comparisons ignore case.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Linq;
using System;

namespace Calvenex.VSDP.Parser
{
	public class PathManager
	{
		private static List<string> Includes = new List<string>();
		public static readonly string DmdPath;
		public static readonly string SourcePath;
		public static readonly IEnumerable<string> DefaultIncludes = new List<string>();
		
		public static string DmdDirectory
		{
			get {
				if (DmdPath == null) 
				{ 
					return null; 
				}
				return Path.GetDirectoryName(DmdPath);
			}
		}

		public static string GetPathForImport(string Module)
		{
			// Text after a slash is dropped and dots become folder separators, so "std.stdio" is
			// looked up as std\stdio.d, then std\stdio.di, in each include folder in turn; the
			// first hit wins and comes back absolute and lowercased.
			int Slash = Module.IndexOf('/');
			if (Slash != -1) { Module = Module.Substring(0, Slash).Trim(); }
			string As = Module.Replace('.', '\\');

			foreach (char c in As)
			{
				// A name with a character that Path rejects cannot name a file, so it resolves to
				// null at once.
				if (Path.GetInvalidPathChars().Contains(c)) return null;
			}

			foreach (string Include in GetIncludePaths())
			{
				string FullPath = Path.Combine(Include, As);
				if (File.Exists(FullPath + ".d"))
				{
					return Path.GetFullPath(FullPath + ".d").ToLower().Trim();
				}
				if (File.Exists(FullPath + ".di"))
				{
					return Path.GetFullPath(FullPath + ".di").ToLower().Trim();
				}
			}

			return null;
		}

		static PathManager()
		{
			string DmdLocatedAt = Environment.GetEnvironmentVariable("Path");
			string[] PathPaths = DmdLocatedAt.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string Folder in PathPaths)
			{
				// A folder counts as the compiler's only if it holds all four executables, and the
				// first such folder with a src folder above it wins.
				if (System.IO.File.Exists(Folder + "\\dmd.exe") &&
					System.IO.File.Exists(Folder + "\\make.exe") &&
					System.IO.File.Exists(Folder + "\\shell.exe") &&
					System.IO.File.Exists(Folder + "\\link.exe"))
				{
					DmdPath = System.IO.Path.GetFullPath(Folder) + "\\dmd.exe";
					string Combined = DmdPath;
					// Climbs parent folders until one has a "src" folder; a folder with none up to
					// the drive root is not the compiler's, and the search goes on along the path.
					while (!Directory.Exists(Path.Combine(Combined, "src")) && Combined != Path.GetPathRoot(Combined))
					{
						// Each pass goes up one folder; the first pass only drops the dmd.exe file
						// name.
						Combined = Path.GetFullPath(Combined + "\\..\\");
					}
					if (!Directory.Exists(Path.Combine(Combined, "src")))
						continue;

					Combined = Path.Combine(Combined, "src");
					SourcePath = Combined;

					Combined = Path.GetFullPath(Combined).ToLower().Trim();
					((List<string>)DefaultIncludes).Add(Path.GetFullPath(Combined + "\\druntime\\src\\").ToLower().Trim());
					((List<string>)DefaultIncludes).Add(Path.GetFullPath(Combined + "\\phobos\\").ToLower().Trim());

					break;
				}
			}

			// Without a compiler folder no default include exists, and a critical message box
			// reports it; imports then resolve only against folders added later.
			if (DefaultIncludes.Count() == 0)
			{
				ServiceProvider GlobalProvider = ServiceProvider.GlobalProvider;
				Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(GlobalProvider, "Did not find DMD compiler in environment path variable, unable to get standard library location. The compiler is detected if the folder contains the dmd.exe, make.exe, shell.exe, link.exe, and ../../src/druntime/import/object.di files.", "Parse Error", OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
			}
			Includes.AddRange(DefaultIncludes.Select(c => Path.GetFullPath(c).ToLower().Trim()));
		}
		public static IEnumerable<string> GetIncludePaths()
		{
			for (int i = 0; i < Includes.Count; i++)
			{
				yield return Includes[i];
			}
		}
		public static void AppendIncludePath(string IncludePath)
		{
			IncludePath = Path.GetFullPath(IncludePath);
			IncludePath = IncludePath.Trim().ToLower();
			// Compared after the same normalizing, so a path differing only in case or surrounding
			// spaces is not added twice.
			if (GetIncludePaths().Contains(IncludePath))
			{
				return;
			}
			Includes.Add(IncludePath);
		}

		private static List<string> GetDefaultIncludes()
		{
			List<string> Results = new List<string>();
			string DmdDirectory = PathManager.DmdDirectory;
			if (DmdDirectory != null)
			{
				string DmdUp = DmdDirectory;
				string PhobosPath = Path.GetFullPath(DmdUp + @"\phobos\");
				if (Directory.Exists(PhobosPath))
				{
					Results.Add(PhobosPath);
				}
				string DrunTimeCodePath = Path.GetFullPath(DmdUp + @"\druntime\src\");
				if (Directory.Exists(DrunTimeCodePath))
				{
					Results.Add(DrunTimeCodePath);
				}
			}
			return Results;

		}
	}
}
