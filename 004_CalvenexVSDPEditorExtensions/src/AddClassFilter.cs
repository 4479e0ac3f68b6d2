/*
 * Handles the Add Class command for project and folder nodes and creates a new .d source file from
 * a per-kind template. HandleCommand finds the enclosing project and the folder relative to it,
 * then ShowAddClass collects the answers in a dialog and AddClass does the work. AddClass first
 * registers placeholder replacements (base list, standard imports, interfaces) with the project's
 * template processor, and only then copies the template to the target path. It then adds file and
 * folder nodes to the project tree and opens the new file. Imports come from the project's
 * DefaultImports property, plus every loaded module that declares a type named as a base.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Calvenex.VSDP.Parser;
using System;
using System.IO;
using VSDP.Common;

namespace Calvenex.VSDP.EditorExtensions
{
    public class AddClassFilter : VSDPCommandTarget
    {
        /// <summary>
        /// Matches the Win32 IDNO result, which ShowMessageBox returns when the user presses No.
        /// </summary>
        private const int IDNO = 7;

        private AddClassFilter() : base()
        {

        }

        protected override FilterTarget AllowedTargets
        {
            get
            {
                return FilterTarget.All;
            }
        }

        /// <summary>
        /// Returns the full path of the kind's template file, not a folder: for a kind K it gives
        /// "&lt;folder of this assembly&gt;\Templates\Items\VSDP\K.d". CodeBase is a file URI, and
        /// LocalPath turns it into a plain path.
        /// </summary>
        private static string GetTemplateDir(AddClassForm.ObjectType DecType)
        {
            string templatePath = "Templates\\Items\\VSDP\\" + DecType.ToString() + ".d";

            string myPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);


            templatePath = Path.GetFullPath(myPath + "\\" + templatePath);

            return templatePath;
        }

        /// <summary>
        /// Returns false if the dialog is cancelled; otherwise it returns what AddClass returns.
        /// </summary>
        public static bool ShowAddClass(ProjectNode Project, string RelativePath = "", string DefaultName = "")
        {
            // All scopes are loaded up front so that the base-type lookup in AddClass can see
            // every module.
            FileScopeManager.LoadAllScopes();

            using (var Form = new AddClassForm(DefaultName))
            {
                if (Form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return AddClass(Project, RelativePath, Form.TypeName, Form.DeclarationType, Form.BaseType, Form.Interfaces);
                }
            }
            return false;
        }

        /// <summary>
        /// What Add Class does with the dialog's answers: the kind's template, filled, becomes
        /// TypeName.d under RelativePath, is added to the project and opened; returns false on a bad
        /// path or a declined overwrite.
        /// </summary>
        public static bool AddClass(ProjectNode Project, string RelativePath, string TypeName, AddClassForm.ObjectType DecType, string BaseType, string InterfaceList)
        {
            // Splitting on commas, spaces and semicolons with empty entries removed turns "IA,
            // IB;IC" into ["IA", "IB", "IC"].
            string[] Interfaces = InterfaceList.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);

            string BaseClassList = "";

            var Bases = new List<string>();

            // A blank base or "Object" adds no base, so that class gets no base clause. For
            // example, base "Shape" with interfaces "IA, IB" gives ": Shape, IA, IB", while base
            // "Object" gives ": IA, IB".
            if (!String.IsNullOrWhiteSpace(BaseType)
                && BaseType != "Object")
            {
                BaseClassList += ": " + BaseType;
                Bases.Add(BaseType.Trim());
            }

            if (Interfaces.Length > 0)
            {
                foreach (var Interface in Interfaces)
                    if (!String.IsNullOrWhiteSpace(Interface))
                    {
                        if (String.IsNullOrWhiteSpace(BaseClassList))
                            BaseClassList += ": " + Interface;
                        else
                            BaseClassList += ", " + Interface;
                        Bases.Add(Interface.Trim());
                    }
            }

            Project.FileTemplateProcessor.AddReplace("%BaseClassList%", BaseClassList);

            string srcFilePath = GetTemplateDir(DecType);

            // RelativePath may begin or end with a backslash; the doubled separators this produces
            // are collapsed by Path.GetFullPath.
            string destFilePath = Project.ProjectFolder + "\\" + RelativePath + "\\" + TypeName + ".d";

            // A full path should contain at most one colon, the drive's. A second colon means
            // RelativePath brought its own drive, as in "C:\Proj\D:\x\Foo.d".
            if (destFilePath.Any(c => Path.GetInvalidPathChars().Contains(c))
                || Path.GetFullPath(destFilePath).Count(c => c == ':') > 1)
            {
                VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, "The path '" + destFilePath + "' is invalid. Note that the path must be relative to the current project folder.", "Invalid Path", OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                return false;
            }

            destFilePath = Path.GetFullPath(destFilePath);

            if (File.Exists(destFilePath))
            {
                // No is the default button, so pressing Enter keeps the existing file.
                int Result = VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, "The file at '" + destFilePath + "' already exists. Would you like to overwrite it?", "Overwrite File", OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_YESNO, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND);
                if (Result == IDNO)
                    return false;
            }

            var StdImports = new List<string>();

            string DefaultImports = Project.GetProjectProperty("DefaultImports");

            if (DefaultImports == null)
                DefaultImports = "";

            // DefaultImports is a semicolon-separated list; a property that is not set counts as
            // empty.
            StdImports.AddRange(DefaultImports.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

            foreach (string Base in Bases)
            {
                foreach (var Module in FileScopeManager.GetAllScopes())
                {
                    // For each base name, every type declaration in every loaded module is
                    // checked; a case-insensitive match adds that module as an import
                    // unless the module is already listed.
                    foreach (var Class in Module.GetStatements((IStatement c) => c.StatementType == StatementType.Type, true))
                    {
                        string NestedName = Class.GetNestedName();
                        if (String.Equals(NestedName, Base.Trim(), StringComparison.InvariantCultureIgnoreCase)
                            && !StdImports.Any(c => String.Equals(c, Module.GetName(), StringComparison.InvariantCultureIgnoreCase)))
                            StdImports.Add(Module.GetName());
                    }
                }
            }

            string StandardImportsString = "";

            // Each module becomes one line of the form "import Name;\r\n".
            foreach (var Import in StdImports)
            {
                if (!String.IsNullOrWhiteSpace(Import))
                    StandardImportsString += "import " + Import + ";\r\n";
            }

            // The placeholders must be registered before the template is copied, since
            // the copy applies the replacements.
            Project.FileTemplateProcessor.AddReplace("%StandardImports%", StandardImportsString);

            // %Interfaces% is registered only when at least one interface was given.
            if (Interfaces.Length > 0)
                Project.FileTemplateProcessor.AddReplace("%Interfaces%", ": " + String.Join(", ", Interfaces));

            Project.AddFileFromTemplate(srcFilePath, destFilePath);

            // The file is created on disk first; the nodes only link it into the project tree.
            var FileNode = Project.CreateFileNode(destFilePath);

            // Builds whatever folder nodes the directory needs, so a new subfolder appears in the
            // tree as well.
            var FolderNode = Project.CreateFolderNodes(Path.GetDirectoryName(destFilePath));

            FolderNode.AddChild(FileNode);

            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, destFilePath);

            return true;
        }

        /// <summary>
        /// Commands other than Add Class return E_NOTIMPL.
        /// </summary>
        protected override int HandleCommand(VSDPCommand Command, uint CommandOptions, IntPtr Input, IntPtr Output)
        {
            if (Command == VSConstants.VSStd97CmdID.AddClass)
            {
                var Project = GetCurrentProject();

                // When the command comes from the project node itself, the target is the project
                // folder; otherwise it is the folder of the selected item.
                var STP = Project == Owner
                    ? Project.ProjectFolder
                    : Owner.ItemNode.GetFullPathForElement();

                // Takes the project folder prefix off the target. For project "C:\Proj" and folder
                // "C:\Proj\Shapes", the result is "\Shapes\"; for the project itself it is "\".
                string CurPath = Path.GetFullPath(STP + "\\").Remove(0, Path.GetFullPath(Project.ProjectFolder).Length);

                ShowAddClass(Project, CurPath);

                return VSConstants.S_OK;
            }

            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Walks up the parent chain from Owner to the first ProjectNode, and throws if there is
        /// none.
        /// </summary>
        private ProjectNode GetCurrentProject()
        {
            for (var Current = Owner; Current != null; Current = Current.Parent)
            {
                if (Current is ProjectNode)
                    return (ProjectNode)Current;
            }

            throw new ArgumentException("Unable to get project for AddClassFilter.");
        }

        protected override VSDPCommand[] AcceptedCommands()
        {
            return new VSDPCommand[]
            {
                VSConstants.VSStd97CmdID.AddClass
            };
        }
    }
}
