/*
 * Handles the package's menu commands: each handler checks shell state, shows a folder, file or
 * member dialog where needed, and passes the choice on to VisualDTools, the new project or the
 * editor. Handlers share no state and fetch the DTE global service afresh each time. Export,
 * go-to-member and the quick command require a VSDP project through EnsureHasDProject, while
 * import and folder-to-project require a named solution through AlertIfNoSolution. A cancelled
 * dialog ends the command with nothing changed.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PackageUtils;
using Calvenex.VSDP.EditorExtensions;
using Calvenex.VSDP.Parser;
using Calvenex.VSDP.Project;
using Package = Microsoft.VisualStudio.Shell.Package;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calvenex.VSDP
{
	public static class MenuCommands
	{		
		/// <summary>
		/// Returns true at the first solution project whose full name ends in .vsdproj in any
		/// letter case; otherwise it warns and returns false. With no DTE service it returns false
		/// without a message.
		/// </summary>
		private static bool EnsureHasDProject()
		{
			EnvDTE.DTE applicationObject = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
			if (applicationObject == null)
				return false;

			foreach (var p in ProjectTools.EnumerateProjects(applicationObject.Solution))
			{
				if (p.FullName != null && p.FullName.ToLower().EndsWith(".vsdproj"))
					return true;
			}

			VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider,
				"You must have at least one VSDP Project open before using this command.",
				"Invalid State",
				OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
			return false;
		}

		/// <summary>
		/// Returns the chosen folder, or null when the dialog is cancelled; callers treat null or
		/// blank as a cancel.
		/// </summary>
		private static string GetPath(string Description)
		{
			FolderBrowserDialog browser = new FolderBrowserDialog
			{
				Description = Description,
				ShowNewFolderButton = true
			};

			string path = null;

			if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				path = browser.SelectedPath;
			}
			return path;
		}

		internal static void ProjectFromFolder(object sender, EventArgs e)
		{
			EnvDTE.DTE dte = (EnvDTE.DTE)Package.GetGlobalService(typeof(SDTE));

			if (AlertIfNoSolution())
			{
				return;
			}

			var solution = dte.Solution;

			FolderBrowserDialog browser = new FolderBrowserDialog();

			if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				ProjectFromFolder(solution, browser.SelectedPath);
			}
		}

		/// <summary>
		/// The chosen folder gets a project file as an imported project does; it is added to the
		/// solution, its .d files are added to it, and it is saved.
		/// </summary>
		public static VSDPProject ProjectFromFolder(EnvDTE.Solution solution, string folder)
		{
			// Normalizing here keeps the prefix cut below aligned with the full paths of the
			// enumerated files.
			string selectedPath = Path.GetFullPath(folder);
			VSDPProject project = (VSDPProject)((OAProject)solution.AddFromFile(VisualDTools.CreateFolderProject(selectedPath))).Project;
			var folders = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

			// Only .d files directly inside the folder are found, since the default search does
			// not descend into subfolders.
			foreach (string file in Directory.EnumerateFiles(selectedPath + "\\", "*.d"))
			{
				string path = Path.GetFullPath(Path.GetDirectoryName(file));
				if (!folders.Contains(path))
					Directory.CreateDirectory(path);

				// Cuts the folder prefix and any leading separator: with selectedPath C:\src and
				// file C:\src\main.d, Substring(6) gives \main.d and TrimStart leaves main.d.
				string relativePath = Path.GetFullPath(file).Substring(selectedPath.Length).TrimStart('\\', '/');

				project.CreateFolderNodes(Path.GetDirectoryName(relativePath)).AddChild(project.CreateFileNode(relativePath));
			}
			project.Save();
			return project;
		}

		internal static void ExportVisualD(object sender, EventArgs e)
		{
			if (!EnsureHasDProject())
				return;

			string path = GetPath("Enter a base directory to export the projects to.");

			if (String.IsNullOrWhiteSpace(path))
				return;

			VisualDTools.ExportSolution(path);
		}

		/// <summary>
		/// Returns true when the command must stop: no DTE, no solution, or a solution whose
		/// FullName is blank; only the last two cases show a warning.
		/// </summary>
		static bool AlertIfNoSolution()
		{
			EnvDTE.DTE dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
			if (dte == null)
				return true;

			var solution = dte.Solution;

			if (solution == null || String.IsNullOrWhiteSpace(solution.FullName))
			{
				VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider,
					"You must open a solution prior to importing a project.",
					"No Solution", OLEMSGICON.OLEMSGICON_WARNING,
					OLEMSGBUTTON.OLEMSGBUTTON_OK,
					OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
				return true;
			}

			return false;
		}

		internal static void ImportVisualD(object sender, EventArgs e)
		{
			if (AlertIfNoSolution())
			{
				return;
			}

			OpenFileDialog fileDialog = new OpenFileDialog()
			{
				Title = "Select a project to import.",
				CheckFileExists = true,
				CheckPathExists = true,
				AddExtension = true,
				Multiselect = false,
			};

			if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			// No extension filter is set on the dialog, so the path of any existing file reaches
			// the import.
			VisualDTools.ImportProject(fileDialog.FileName);
		}

		internal static void GoToMember(object sender, EventArgs e)
		{
			if (!EnsureHasDProject())
				return;

			EnvDTE.DTE dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
			// With no document open there is no member to go to.
			EnvDTE.Document doc = dte.ActiveDocument;
			if (doc == null)
				return;

			string path = doc.FullName;

			// Parses the active file for identifiers; the cast throws if the returned scope is not
			// a Module.
			Module scope = (Module)FileScopeManager.GetScope(path, ParseStyle.Identifiers);

			using (var prompter = new MemberPrompter(scope))
			{
				if (prompter.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					var stmt = prompter.SelectedMember;
					if (stmt == null)
						return;

					GoToMember(scope.FilePath, stmt);
				}
			}
		}

		/// <summary>
		/// Opens the file with the caret on the member.
		/// </summary>
		public static IVsTextView GoToMember(string FilePath, IStatement stmt)
		{
			IVsUIHierarchy ppHierOpen;
			uint opendDoc;
			IVsWindowFrame pFrame;
			IVsTextView textView;
			VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, FilePath, Guid.Empty, out ppHierOpen, out opendDoc, out pFrame, out textView);

			ScopeSpan sp = EditorTools.GetNavigateToSpan(stmt);
			TextSpan span = new TextSpan();

			// The navigation span holds character positions in the buffer; GetLineAndColumn turns
			// each end into the line and column pair that TextSpan needs.
			textView.GetLineAndColumn(sp.Start, out span.iStartLine, out span.iStartIndex);
			textView.GetLineAndColumn(sp.End, out span.iEndLine, out span.iEndIndex);

			// The whole member span is scrolled into view first, then the caret goes to its start.
			textView.EnsureSpanVisible(span);
			textView.SetCaretPos(span.iStartLine, span.iStartIndex);
			return textView;
		}

		internal static void QuickCommand(object sender, EventArgs e)
		{
			if (!EnsureHasDProject())
				return;

			QuickCommandHandler.ShowDialog();
		}
	}

}
