/*
 * Drives VSDP package features in the shared host fixture: quick commands, go to member, importing
 * and exporting .visualdproj files, making a project from a folder, Add Class, property pages,
 * build commands, the options page, and commands run with nothing open. Each test writes into its
 * own temporary folder. Projects are added to the shared solution, and import and export tests
 * first create a new solution, then take its last project as the one just added. Assertions read
 * the files written to disk, the saved MSBuild XML, and console output. The final test runs in a
 * separate AppDomain so that its host has no solution open.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Calvenex.VSDP;
using Calvenex.VSDP.EditorExtensions;
using Calvenex.VSDP.Parser;
using Calvenex.VSDP.Project;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using PackageUtils;
using VSDP.Common;
using Xunit;

namespace VSDP.Tests
{
    /// <summary>
    /// The menu commands, Add Class, the property pages and the options page, each from where its
    /// dialog has answered, in the host that loaded VSDPPackage.
    /// </summary>
    [Collection(HostCollection.Name)]
    public class MenuTests
    {
        /// <summary>
        /// The MSBuild project namespace, needed to find elements such as Compile, ProjectGuid and
        /// ImportPaths in a saved .vsdproj.
        /// </summary>
        private static readonly XNamespace MSBuild = "http://schemas.microsoft.com/developer/msbuild/2003";
        private readonly HostFixture Fixture;

        public MenuTests(HostFixture Fixture)
        {
            this.Fixture = Fixture;
        }

        /// <summary>A new empty folder for one test. Names are lower case: the parser looks files up by
        /// lower-cased path.</summary>
        private static string NewFolder(string Name)
        {
            // The folder is a random parent plus a plain last folder named Name. The random part
            // keeps tests and runs apart, while file and project names derived from the last
            // folder stay predictable.
            string Folder = Path.Combine(Path.GetTempPath(), "menutests", Name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8), Name);
            Directory.CreateDirectory(Folder);
            return Folder;
        }

        /// <summary>A project made from a folder holding one module. The projects stay in the shared
        /// solution, which other tests build: each builds.</summary>
        private VSDPProject FolderProject(string Name, string Module, string Source)
        {
            string Folder = NewFolder(Name);
            File.WriteAllText(Path.Combine(Folder, Module + ".d"), Source);
            // ProjectFromFolder both makes the project and adds it to the solution.
            return MenuCommands.ProjectFromFolder(Fixture.Host.DTE.Solution, Folder);
        }

        private static XDocument Saved(ProjectNode Project)
        {
            // Reads the project file from disk, so only what has been saved is seen.
            return XDocument.Load(Project.ProjectFile);
        }

        [Fact]
        public void QuickCommandOpenOpensAProjectFileByNameAndGotoIsNotSupported()
        {
            var Project = FolderProject("quickopen", "quickopen", "module quickopen;\nvoid main() {}\n");

            var Open = QuickCommandHandler.GetCommand("open");
            // The file is asked for in upper case, so opening matches the project's file name
            // regardless of case.
            Open.Callback(Open, "QUICKOPEN.D");
            Assert.Equal(Path.Combine(Project.ProjectFolder, "quickopen.d"), Fixture.Host.DTE.ActiveDocument.FullName, StringComparer.OrdinalIgnoreCase);

            var Goto = QuickCommandHandler.GetCommand("GOTO");
            // Goto reports through console output, which ConsoleOutput.Of captures.
            Assert.Contains("Not Yet Supported", ConsoleOutput.Of(() => Goto.Callback(Goto, "Component.Enabled")));
        }

        [Fact]
        public void GoToMemberPutsTheCaretOnTheChosenMember()
        {
            var Project = FolderProject("gototarget", "gototarget", "module gototarget;\n\nint x;\n\nclass Widget\n{\n}\n\nvoid main() {}\n");
            string File = Path.Combine(Project.ProjectFolder, "gototarget.d");
            // Parses the file with ParseStyle.Identifiers to get the Widget statement that
            // GoToMember is given.
            var Scope = (Module)FileScopeManager.GetScope(File, ParseStyle.Identifiers);
            var Widget = Scope.GetStatements(s => s.GetName() == "Widget", true).First();

            var View = MenuCommands.GoToMember(File, Widget);

            int Line, Column;
            View.GetCaretPos(out Line, out Column);
            // Counting from zero, the lines are module, blank, int x, blank, then class Widget, so
            // the caret line is 4.
            Assert.Equal(4, Line);
        }

        /// <summary>
        /// The same GUID that DProject writes, so import and export can be checked to keep it.
        /// </summary>
        private static readonly Guid ImportedGuid = new Guid("0B7D38C5-3A76-4B0C-9E5E-0C3B16D0A111");

        /// <summary>A DProject file beside a source folder: Release builds a library.</summary>
        private static string DProject(string Name)
        {
            string Folder = NewFolder(Name + "source");
            Directory.CreateDirectory(Path.Combine(Folder, "src"));
            File.WriteAllText(Path.Combine(Folder, "src", "app.d"), "module app;\nvoid main() {}\n");
            string ProjectFile = Path.Combine(Folder, Name + ".visualdproj");
            // Debug sets lib and optimize to 0 and the import path "imports"; Release sets only
            // optimize. The one source file is listed with a backslash path.
            File.WriteAllText(ProjectFile, "<DProject>\n<ProjectGuid>{0B7D38C5-3A76-4B0C-9E5E-0C3B16D0A111}</ProjectGuid>\n"
                + "<Config name=\"Debug\"><lib>0</lib><optimize>0</optimize><imppath>imports</imppath></Config>\n"
                + "<Config name=\"Release\"><optimize>1</optimize></Config>\n"
                + "<File path=\"src\\app.d\" />\n</DProject>\n");
            return ProjectFile;
        }

        private void NewSolution(string Name)
        {
            // Creates a new solution in a fresh folder, replacing the one open in the host, so the
            // import below goes into it.
            Fixture.Host.DTE.HostSolution.Create(NewFolder(Name), Name);
        }

        [Fact]
        public void ImportVisualDMakesTheProjectFolderAndAddsTheProject()
        {
            NewSolution("importsolution");
            string Solution = Path.GetDirectoryName(Fixture.Host.DTE.Solution.FullName);

            // The import makes a folder named after the project beside the solution, copies
            // src/app.d there and writes imported.vsdproj.
            VisualDTools.ImportProject(DProject("imported"));

            string ProjectFile = Path.Combine(Solution, "imported", "imported.vsdproj");
            Assert.True(File.Exists(Path.Combine(Solution, "imported", "src", "app.d")));
            var Added = Fixture.Host.DTE.Solution.Projects.Cast<EnvDTE.Project>().Last();
            Assert.Equal(ProjectFile, Added.FullName, StringComparer.OrdinalIgnoreCase);
            var Project = (ProjectNode)((OAProject)Added).Project;
            // The Debug config's imppath becomes its ImportPaths property.
            Assert.Equal("imports", new VSDPConfig(Project, "Debug").GetConfigurationProperty("ImportPaths", true));
            // The project's file node points at the copied source, not the original.
            Assert.Contains(Project.Descendants().OfType<FileNode>(), n => n.Url == Path.Combine(Solution, "imported", "src", "app.d"));
        }

        [Fact]
        public void AnExportedProjectImportsBack()
        {
            NewSolution("exportsolution");
            VisualDTools.ImportProject(DProject("roundtrip"));
            var Project = (ProjectNode)((OAProject)Fixture.Host.DTE.Solution.Projects.Cast<EnvDTE.Project>().Last()).Project;
            string Target = NewFolder("exported");

            VisualDTools.ExportProject(Project, Target);

            string Exported = Path.Combine(Target, "roundtrip.visualdproj");
            // The exported file keeps the imported GUID in an unqualified ProjectGuid element.
            Assert.Equal(ImportedGuid, Guid.Parse(XDocument.Load(Exported).Root.Element("ProjectGuid").Value));
            Assert.True(File.Exists(Path.Combine(Target, "src", "app.d")));
            // Importing the export into another fresh solution must give back the same GUID and
            // the same relative Compile item. Slashes are normalised because the separator may
            // differ.
            NewSolution("reimportsolution");
            VisualDTools.ImportProject(Exported);
            var Back = XDocument.Load(Fixture.Host.DTE.Solution.Projects.Cast<EnvDTE.Project>().Last().FullName);
            Assert.Equal(ImportedGuid, Guid.Parse(Back.Descendants(MSBuild + "ProjectGuid").Single().Value));
            Assert.Equal(new[] { "src\\app.d" }, Back.Descendants(MSBuild + "Compile").Select(c => ((string)c.Attribute("Include")).Replace('/', '\\')));
        }

        [Fact]
        public void ExportCopiesALinkedFileFromOutsideTheProjectBesideIt()
        {
            NewSolution("linksolution");
            VisualDTools.ImportProject(DProject("linked"));
            var Project = (ProjectNode)((OAProject)Fixture.Host.DTE.Solution.Projects.Cast<EnvDTE.Project>().Last()).Project;
            string Shared = Path.Combine(NewFolder("shared"), "lib.d");
            File.WriteAllText(Shared, "module lib;\n");
            // lib.d lives outside the project folder, so it is added as a file node by absolute
            // path.
            Project.AddChild(Project.CreateFileNode(Shared));
            string Target = NewFolder("linkexport");

            VisualDTools.ExportProject(Project, Target);

            Assert.Equal("module lib;\n", File.ReadAllText(Path.Combine(Target, "lib.d")));
            // The linked file is copied to the export's root and listed as "lib.d" beside the
            // project's own "src\app.d".
            Assert.Equal(new[] { "lib.d", "src\\app.d" }, XDocument.Load(Path.Combine(Target, "linked.visualdproj")).Root.Elements("File").Select(f => ((string)f.Attribute("path")).Replace('/', '\\')).OrderBy(n => n));
        }

        [Fact]
        public void ProjectFromFolderIsSavedAndAddedWithTheFolderModules()
        {
            string Folder = NewFolder("fromfolder");
            File.WriteAllText(Path.Combine(Folder, "one.d"), "module one;\nvoid main() {}\n");
            File.WriteAllText(Path.Combine(Folder, "two.d"), "module two;\n");
            // Not a .d file, so it must not become a Compile item.
            File.WriteAllText(Path.Combine(Folder, "notes.txt"), "not D\n");

            var Project = MenuCommands.ProjectFromFolder(Fixture.Host.DTE.Solution, Folder);

            // The project file takes its name from the folder and is saved in it.
            Assert.Equal(Path.Combine(Folder, "fromfolder.vsdproj"), Project.ProjectFile);
            Assert.Contains(Fixture.Host.DTE.Solution.Projects.Cast<EnvDTE.Project>(), p => ((OAProject)p).Project == Project);
            Assert.Equal(new[] { "one.d", "two.d" }, Saved(Project).Descendants(MSBuild + "Compile").Select(c => (string)c.Attribute("Include")).OrderBy(n => n));
        }

        [Fact]
        public void AddClassFillsTheKindsTemplateUnderTheFolderAndOpensIt()
        {
            var Project = FolderProject("addclasshost", "shapes", "module shapes;\nclass Control {}\ninterface IClickable {}\ninterface IDrawable {}\nvoid main() {}\n");
            // DefaultImports becomes an import line in the generated file.
            Project.SetProjectProperty("DefaultImports", "shapes");

            // AddClass returns true once the file is made. Base class and interfaces are given as
            // text, with the interfaces comma separated.
            Assert.True(AddClassFilter.AddClass(Project, "widgets", "Button", AddClassForm.ObjectType.Class, "Control", "IClickable, IDrawable"));

            string File = Path.Combine(Project.ProjectFolder, "widgets", "Button.d");
            string Text = System.IO.File.ReadAllText(File);
            // The module name joins the project name, the folder and the class:
            // addclasshost.widgets.Button.
            Assert.Contains("module addclasshost.widgets.Button;", Text);
            Assert.Contains("import shapes;", Text);
            Assert.Contains("class Button : Control, IClickable, IDrawable", Text);
            Assert.Equal(File, Fixture.Host.DTE.ActiveDocument.FullName, StringComparer.OrdinalIgnoreCase);
            var Node = Project.Descendants().OfType<FileNode>().Single(n => n.Url == File);
            // The new file sits under a folder node captioned "widgets", not at the project root.
            Assert.Equal("widgets", Node.Parent.Caption);
        }
        [Fact]
        public void PropertyPagesWriteBackOnApplyAndReadAsCleanAfterwards()
        {
            var Project = FolderProject("pageshost", "pageshost", "module pageshost;\nvoid main() {}\n");
            var Debug = Project.ConfigProvider.GetProjectConfiguration("Debug");
            var Configurable = new ProjectConfigurablePropertyPage();
            // The page edits the Debug configuration passed in through SetObjects.
            Configurable.SetObjects(1, new object[] { Debug });
            Configurable.ImportPaths = new[] { "imports" };
            Assert.Equal(VSConstants.S_OK, Configurable.Apply());
            // After Apply the page reports itself not dirty, which is S_FALSE.
            Assert.Equal(VSConstants.S_FALSE, Configurable.IsPageDirty());

            var Static = new ProjectStaticPropertyPage();
            Static.SetObjects(1, new object[] { Debug });
            Static.PostBuildCommands = new[] { new BuildCommand { Name = "Post", Type = BuildCommandType.SystemCommand, Arguments = "echo post" } };
            Assert.Equal(VSConstants.S_OK, Static.Apply());
            // Save writes the project file, so Saved can find ImportPaths on disk.
            Project.Save();

            // A new page reads the build command back from the configuration rather than from the
            // page that set it.
            var Reread = new ProjectStaticPropertyPage();
            Reread.SetObjects(1, new object[] { Debug });
            Assert.Equal("echo post", Reread.PostBuildCommands.Single().Arguments);
            Assert.Equal(BuildCommandType.SystemCommand, Reread.PostBuildCommands.Single().Type);
            // The ImportPaths element sits under a group whose Condition names Debug, so Release
            // is not affected.
            Assert.Equal("imports", Saved(Project).Descendants(MSBuild + "ImportPaths").Single(e => e.Parent.Attribute("Condition").Value.Contains("Debug")).Value);
        }

        [Fact]
        public void TheProjectsOwnBuildCommandsRunAroundItsBuild()
        {
            var Project = FolderProject("commandshost", "commandshost", "module commandshost;\nvoid main() {}\n");
            string Log = Path.Combine(Project.ProjectFolder, "commands.txt");
            var Static = new ProjectStaticPropertyPage();
            Static.SetObjects(1, new object[] { Project.ConfigProvider.GetProjectConfiguration("Debug") });
            // $Configuration and $BuildSuccessful are expanded before the command runs, and ">>"
            // appends each line to the log.
            Static.PreBuildCommands = new[] { new BuildCommand { Name = "Pre", Type = BuildCommandType.SystemCommand, Arguments = "echo pre $Configuration >> '" + Log + "'" } };
            Static.PostBuildCommands = new[] { new BuildCommand { Name = "Post", Type = BuildCommandType.SystemCommand, Arguments = "echo post $BuildSuccessful >> '" + Log + "'" } };
            // Applied but not saved, so the build uses the configuration's current values.
            Static.Apply();

            var Done = new System.Threading.ManualResetEvent(false);
            // The callback sets the event once the build finishes, whatever its result; the test
            // then waits up to a minute.
            Project.BuildAsync(0, "Debug", null, "Build", (Result, Text) => Done.Set());

            Assert.True(Done.WaitOne(60000));
            // The successful Debug build expands $Configuration to "Debug" and $BuildSuccessful to
            // "1".
            Assert.Equal(new[] { "pre Debug", "post 1" }, File.ReadAllLines(Log));
        }

        [Fact]
        public void AnOptionChangedOnTheOptionsPageReachesGetOptionAndWrappers()
        {
            var Page = (VSDPOptions)Fixture.Host.GetOptionPage("VSDP", "VSDP");
            // The wrapper is created before the change, so the test shows that it follows later
            // changes.
            var Wrapper = VSDPOptions.CreateWrapper<string>("DebuggerPath", null);
            // Sets the value through the property descriptor, as the options grid does.
            var Grid = System.ComponentModel.TypeDescriptor.GetProperties(Page)["DebuggerPath"];
            try
            {
                Grid.SetValue(Page, "/opt/cv2pdb.exe");
                Assert.Equal("/opt/cv2pdb.exe", Wrapper.Value);
                Assert.Equal("/opt/cv2pdb.exe", VSDPOptions.GetOption<string>("DebuggerPath", null));
            }
            finally
            {
                // Resets the option so later tests in the shared host see it unset.
                Grid.SetValue(Page, null);
            }
        }

        [Fact]
        public void CommandsSayWhenThereIsNoSolutionOrNoVSDPProject()
        {
            // A host of its own, with nothing open: the shared one holds the other tests' projects.
            var Domain = AppDomain.CreateDomain("NothingOpen", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // FreshHost is a MarshalByRefObject, so RunCommands runs in the new domain and
                // only its string result comes back.
                var Fresh = (FreshHost)Domain.CreateInstanceAndUnwrap(typeof(FreshHost).Assembly.FullName, typeof(FreshHost).FullName);
                string Printed = Fresh.RunCommands(144, 112);
                Assert.Contains("You must open a solution prior to importing a project.", Printed);
                // Each of the two commands must print its message.
                Assert.Contains("You must have at least one VSDP Project open before using this command.", Printed);
            }
            finally
            {
                // Unloads the domain even when an assertion fails, so its host goes with it.
                AppDomain.Unload(Domain);
            }
        }

        /// <summary>VSDPPackage loaded in a new host with no solution; runs menu commands by id.</summary>
        public class FreshHost : MarshalByRefObject
        {
            /// <summary>
            /// Makes a new host, loads VSDPPackage into it and invokes each id under the package's
            /// command set GUID, returning all console output captured along the way.
            /// </summary>
            public string RunCommands(params int[] Ids)
            {
                return ConsoleOutput.Of(() =>
                {
                    var Host = new VsHost.Host();
                    Host.Load(new VSDPPackage());
                    foreach (int Id in Ids)
                        Host.MenuCommands.GlobalInvoke(new System.ComponentModel.Design.CommandID(new Guid("320CF991-9FAD-46AB-93E7-6F323D34A072"), Id));
                });
            }
        }
    }
}
