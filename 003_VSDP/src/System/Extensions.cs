/*
 * Extension helpers that bridge Visual Studio editor and project objects: they read a text
 * buffer's file path, find the solution project that holds that file, filter a project's
 * references down to project references, and read boolean project properties with a fallback.
 * GetContainingProject depends on GetFilePath, and the other helpers stand alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using PackageUtils;
using EnvDTE;
using System.IO;

namespace System
{
	public static class Extensions
	{
		public static string GetFilePath(this ITextBuffer Buffer)
		{
			var AsDocument = (ITextDocument)Buffer.Properties[typeof(ITextDocument)];
			return AsDocument.FilePath;
		}
		public static string[] SplitSpace(this string String)
		{
			return String.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}
		public static OAProject GetContainingProject(this ITextView View)
		{
			var DTE = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SDTE));

			var Projects = DTE.Solution.Projects;
			// Both sides of the comparison are made full and lowercased, so matches ignore case
			// and relative parts. The first project with a matching item wins, and null means no
			// project holds the file.
			string FullPath = Path.GetFullPath(View.TextBuffer.GetFilePath()).ToLower();
			foreach (EnvDTE.Project Project in Projects)
			{
				foreach (var Item in Project.GetFiles())
				{
					// Items that span several files are skipped, so only items with exactly one
					// file name are compared.
					if (Item.FileCount != 1)
						continue;
					var Path = Item.get_FileNames(1);
					if (System.IO.Path.GetFullPath(Path).ToLower() == FullPath)
						return (OAProject)Project;
				}
			}
			return null;
		}
		public static IEnumerable<ReferenceNode> EnumerateReferences(this ProjectNode Project, bool IncludeNonVSDP = false)
		{
			foreach (var Ref in Project.GetReferenceContainer().EnumReferences())
			{
				// References that are not project references are skipped even when IncludeNonVSDP
				// is true.
				var asRef = Ref as ProjectReferenceNode;
				if (asRef == null)
					continue;
				var DTE = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SDTE));

				var AsReference = (OAReferenceItem)asRef.GetAutomationObject();
				var Items = DTE.Solution.EnumerateProjects();
				var FoundExtensionProject = Items.FirstOrDefault(p => p.FullName == AsReference.get_FileNames(1));
				// Unless IncludeNonVSDP is set, only project references that resolve to a loaded
				// .vsdproj project are yielded.
				if (!IncludeNonVSDP && (FoundExtensionProject == null || !FoundExtensionProject.FullName.EndsWith(".vsdproj")))
					continue;
				yield return Ref;
			}
		}

		public static bool GetBooleanProjectProperty(this ProjectNode Project, string PropertyName, bool DefaultValue = false,bool ResetCache=false)
		{
			string RawValue = Project.ProjectMgr.GetProjectProperty(PropertyName,ResetCache);
			bool BoolValue;
			// Empty, white-space or unparsable text falls back to DefaultValue. For example "True"
			// gives true, while "yes" or "1" gives DefaultValue.
			if (string.IsNullOrWhiteSpace(RawValue) || !bool.TryParse(RawValue, out BoolValue))
				BoolValue = DefaultValue;
			return BoolValue;
		}
	}
}
