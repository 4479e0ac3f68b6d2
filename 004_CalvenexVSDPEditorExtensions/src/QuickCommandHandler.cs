/*
 * Keeps a registry of named quick commands and runs the one a user picks from a prompt dialog. The
 * static constructor registers goto, open and AddClass. ShowDialog shows QuickCommandPrompter and,
 * on OK, looks up the typed command name ignoring case and calls its callback with the typed
 * argument. The handlers find files through the DTE automation object, searching each project's
 * files and the modules FileScopeManager knows, and report failures in message boxes.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Shell;
using System.Windows.Forms;
using PackageUtils;
using Calvenex.VSDP.Parser;
using System.IO;

namespace Calvenex.VSDP.EditorExtensions
{
    public static class QuickCommandHandler
    {
        /// <summary>
        /// Kept in registration order; AddCommand allows at most one entry per name, ignoring case.
        /// </summary>
        private static List<QuickCommand> Commands = new List<QuickCommand>();

        static QuickCommandHandler()
        {
            AddCommand("goto", "{MemberName} - Example: 'goto Component.Enabled'.", HandleGoto, null);
            AddCommand("open", "{Module or File} - Example: 'open Component.d'.", HandleOpen, GenerateOpenStrings);
            AddCommand("AddClass", "[Path] - Example: 'AddClass Framework\\Component.d'.", HandleAddClass, null);
        }

        /// <summary>
        /// Finds the project whose file list holds the active document; returns null when no
        /// project contains it or no document is open.
        /// </summary>
        private static ProjectNode GetProject()
        {
            var DTE = (DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(DTE));
            var Document = DTE.ActiveDocument;
            if (Document == null)
                return null;
            var FullName = Path.GetFullPath(Document.FullName);
            foreach (var Project in DTE.Solution.EnumerateProjects())
            {
                foreach (ProjectItem item in Project.GetFiles())
                {
                    // Both paths are made absolute and compared ignoring case, so the first
                    // project listing the active document is returned.
                    if (Path.GetFullPath(item.FileNames[1]).Equals(Path.GetFullPath(FullName), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return Project.Project;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the suggestions for 'open'. It first loads all module scopes, then adds the bare
        /// file name of every project file and the root name of every module; duplicates are kept.
        /// </summary>
        private static AutoCompleteStringCollection GenerateOpenStrings(QuickCommand Command)
        {
            AutoCompleteStringCollection List = new AutoCompleteStringCollection();
            FileScopeManager.LoadAllScopes();
            var DTE = (DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(DTE));
            foreach (var Project in DTE.Solution.EnumerateProjects())
            {
                foreach (var item in Project.GetFiles())
                {
                    List.Add(Path.GetFileName(item.FileNames[1]));
                }
            }

            foreach (var Scope in FileScopeManager.GetAllScopes())
            {
                List.Add(Scope.Root.GetName());
            }

            return List;
        }

        private static void HandleGoto(QuickCommand Comand, string Arguments)
        {
            Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, "Not Yet Supported", "Unsupported Command",
                Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_WARNING, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK, Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        /// <summary>
        /// Matches the trimmed argument against project file names first and module root names
        /// second, both ignoring case, and opens the first match. Example: 'open component.d' opens
        /// the first project file named Component.d, while 'open Component' with no such file falls
        /// back to a module named Component.
        /// </summary>
        private static void HandleOpen(QuickCommand Command, string Arguments)
        {
            Arguments = Arguments.Trim();
            var DTE = (DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(DTE));
            foreach (var Project in DTE.Solution.EnumerateProjects())
            {
                foreach (ProjectItem item in Project.GetFiles())
                {
                    if (Path.GetFileName(item.FileNames[1]).Equals(Arguments, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Microsoft.VisualStudio.Shell.VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, item.FileNames[1]);
                        return;
                    }
                }
            }

            foreach (var scope in FileScopeManager.GetAllScopes())
            {
                var Name = scope.Root.GetName();
                if (Name.Equals(Arguments, StringComparison.InvariantCultureIgnoreCase))
                {
                    Microsoft.VisualStudio.Shell.VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, scope.FilePath);
                    return;
                }
            }

            // Reached only when neither a project file nor a module name matched.
            Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, "Unable to detect what file to open for '" + Arguments + "'.", "Unknown Arguments",
                Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_CRITICAL, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK, Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        private static void HandleAddClass(QuickCommand Command, string Argument)
        {
            // Requires a project that owns the active document; without one the user is warned and
            // nothing is added.
            var Project = GetProject();
            if (Project == null)
            {
                Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, "Unable to get the active project. Make sure a document is open before invoking this command.", "Unknown Project",
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_WARNING, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK, Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                return;
            }

            var directoryName = "";
            var fileName = "";
            
            // A blank argument leaves both strings empty. Example: 'Framework\Component.d' gives
            // directory 'Framework' and name 'Component', and a bare 'Component.d' gives an empty
            // directory.
            if (!String.IsNullOrWhiteSpace(Argument))
            {
                fileName = Path.GetFileNameWithoutExtension(Argument);
                directoryName = Path.GetDirectoryName(Argument);
            }

            AddClassFilter.ShowAddClass(Project, directoryName, fileName);
        }

        /// <summary>
        /// Walks the live list instead of a copy, so adding a command while a caller is still
        /// enumerating makes the enumerator throw.
        /// </summary>
        public static IEnumerable<QuickCommand> GetCommands()
        {
            foreach (var Command in Commands)
            {
                yield return Command;
            }
        }

        /// <summary>
        /// Returns null for an unknown name; Name must not be null because Equals is called on it.
        /// </summary>
        public static QuickCommand GetCommand(string Name)
        {
            foreach (var command in Commands)
            {
                if (Name.Equals(command.CommandName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return command;
                }
            }

            return null;
        }

        public static void AddCommand(string CommandName, string Description, QuickCommandExecutedCallback Callback, GenerateAutoCompleteCallback AutoCompleteGenerator)
        {
            // Removes every existing command with the same name, ignoring case, and steps i back
            // after each removal so the next entry is not skipped. The new command then goes to
            // the end.
            for (int i = 0; i < Commands.Count; i++)
            {
                if (String.Equals(Commands[i].CommandName, CommandName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Commands.RemoveAt(i);
                    i--;
                }
            }

            Commands.Add(new QuickCommand(Callback, AutoCompleteGenerator, CommandName, Description));
        }

        public static void ShowDialog()
        {
            // The prompter is disposed after use; a cancelled dialog or an unknown command name
            // does nothing.
            using (var prompter = new QuickCommandPrompter())
            {
                if (prompter.ShowDialog() == DialogResult.OK)
                {
                    var SelectedCommand = prompter.SelectedCommand;
                    var Command = GetCommand(SelectedCommand);
                    if (Command != null)
                    {
                        Command.Callback(Command, prompter.Argument);
                    }
                }
            }
        }
    }
}
