/*
 * Drives whole builds of D projects through the hosted IDE and checks what they leave on disk, in
 * the printed output and in the error list. Each test makes projects with NewProject, which
 * records them in Opened so that Dispose can take them out of the solution again. It adds modules
 * with AddModule and builds through Build, which asserts the outcome. It then runs the executable
 * that Output locates. Per-project settings go through HostProjectCommands.SetProperty or
 * SetProjectProperty, and global VSDP options go through SetOption, whose old value each test
 * restores in a finally block because the host is shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VSDP.Common;
using VsHost;
using Xunit;

namespace VSDP.Tests
{
    /// <summary>
    /// .vsdproj projects made from the package's template in the stand-in Visual Studio, built,
    /// rebuilt, cleaned and launched through it: VSDPProject's build and BuildEngine, with the
    /// compiler of stubs/dmd (ldmd2 behind a DMD command line) or gdc. Each test makes its own
    /// projects in a folder of its own and closes them at its end.
    /// </summary>
    [Collection(HostCollection.Name)]
    public class BuildTests : IDisposable
    {
        /// <summary>
        /// Comes from the collection fixture, so every test class in HostCollection works against
        /// the same IDE and solution; that is why each test has to undo its global changes.
        /// </summary>
        private readonly Host Host;
        /// <summary>
        /// A fresh folder under the temp path per test instance, named by a GUID, so projects of
        /// the same name (App, Lib) made by different tests never share files or outputs.
        /// </summary>
        private readonly string Folder = Path.Combine(Path.GetTempPath(), "vsdp-build-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every project a test created, in creation order; Dispose removes each from the solution
        /// so the next test starts without them.
        /// </summary>
        private readonly List<EnvDTE.Project> Opened = new List<EnvDTE.Project>();

        public BuildTests(HostFixture Fixture)
        {
            Host = Fixture.Host;
        }

        public void Dispose()
        {
            // xUnit disposes each test class instance after its test, so this also runs after a
            // failed assertion.
            foreach (var Project in Opened)
                Host.DTE.Solution.Remove(Project);
        }

        /// <summary>File > New > Project from the template, its main.d replaced by Main.</summary>
        private ProjectNode NewProject(string Name, string Main)
        {
            var Automation = Host.NewProject(".vsdproj", Folder, Name);
            // Recorded before main.d is written, so a failing write still leaves the project to be
            // removed.
            Opened.Add(Automation);
            // Overwrites the template's main.d on disk directly, without the editor, before any
            // build reads it.
            File.WriteAllText(Path.Combine(Folder, Name, "main.d"), Main);
            // The automation object wraps the ProjectNode; the tests need the node itself for
            // ProjectFolder, ProjectFile and SetProjectProperty.
            return ((OAProject)Automation).Project;
        }

        /// <summary>Add > New Item > Module.d, then Body typed at its end.</summary>
        private static string AddModule(Host Host, ProjectNode Project, string Name, string Body)
        {
            // AddItem fills one result per file added; a single element matches the one template
            // passed below.
            var Result = new VSADDRESULT[1];
            // VSADDITEMOP_CLONEFILE copies the Module.d item template into the project root under
            // Name, as Add New Item does; a failing HRESULT becomes an exception and fails the
            // test.
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(((IVsProject)Project).AddItem(VSConstants.VSITEMID_ROOT, VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE, Name, 1, new[] { Host.ItemTemplate("Module.d") }, IntPtr.Zero, Result));
            string FilePath = Path.Combine(Project.ProjectFolder, Name);
            // Body is appended after whatever the template wrote, so the file holds both.
            File.AppendAllText(FilePath, Body);
            return FilePath;
        }

        /// <summary>Builds the solution; returns what the build printed (the Build pane, the error
        /// list when shown).</summary>
        private string Build(EnvDTE.vsBuildAction Action, string Configuration, bool Succeeds = true)
        {
            bool Succeeded = false;
            // Succeeded is set inside the lambda given to ConsoleOutput.Of, so the build's result
            // and everything it printed come back together.
            string Printed = ConsoleOutput.Of(() => Succeeded = Host.Build(Action, Configuration));
            // On an unexpected outcome the printed text becomes the assertion message.
            Assert.True(Succeeded == Succeeds, Printed);
            return Printed;
        }

        private static string Output(ProjectNode Project, string Configuration, string Name)
        {
            // For example, App's Debug executable is expected at
            // ProjectFolder/bin/x86/Debug/App.exe.
            return Path.Combine(Project.ProjectFolder, "bin", "x86", Configuration, Name);
        }

        private static string Run(string Program)
        {
            var Process = new Process();
            // The shell is bypassed so that both streams can be redirected and read here.
            Process.StartInfo = new ProcessStartInfo(Program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            Process.Start();
            // Both streams are joined into one string, which serves as the result and as the
            // failure message.
            string Text = Process.StandardOutput.ReadToEnd() + Process.StandardError.ReadToEnd();
            Process.WaitForExit();
            // A nonzero exit code fails the test, with the program's output as the message.
            Assert.True(Process.ExitCode == 0, Text);
            return Text;
        }

        /// <summary>Sets a VSDP option as Tools > Options does and returns its old value.</summary>
        private object SetOption(string Name, object Value)
        {
            var Property = Host.DTE.get_Properties("VSDP", "VSDP").Item(Name);
            object Old = Property.Value;
            // Changes the option for the whole host, so callers put Old back in a finally block.
            Property.Value = Value;
            return Old;
        }

        /// <summary>
        /// main imports util and util imports main back for Factor, so the build must handle two
        /// modules importing each other; twice(7) gives 2 * 7 * 3 / 3 = 14, the line the tests look
        /// for.
        /// </summary>
        private const string UsesUtil = "module App.main;\nimport std.stdio;\nimport App.util;\n\nenum Factor = 3;\n\nvoid main()\n{\n\twriteln(\"twice(7) = \", twice(7));\n}\n";
        private const string UtilBody = "import App.main;\n\nint twice(int x) { return 2 * x * Factor / Factor; }\n";

        [Fact]
        public void TemplateProject_TwoModulesImportingEachOther_BuildsDebugExecutableThatRuns()
        {
            var Project = NewProject("App", UsesUtil);
            AddModule(Host, Project, "util.d", UtilBody);

            // Build returns only after asserting success, so a failure stops the test here with
            // the build output as the message.
            Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug");

            Assert.Contains("twice(7) = 14", Run(Output(Project, "Debug", "App.exe")));
        }

        [Fact]
        public void TemplateProject_ItsModuleImportedFromAnotherFile_ResolvesInTheParser()
        {
            // Parsing only, with no build: for main.d to parse cleanly, calc.mathx must resolve to
            // the mathx.d added to the project named calc.
            var Project = NewProject("calc", "module calc.main;\nimport calc.mathx;\n");
            AddModule(Host, Project, "mathx.d", "int twice(int x) { return 2 * x; }\n");
            string Main = Path.Combine(Project.ProjectFolder, "main.d");

            // A full parse of main.d, whose errors, such as an unresolved import, are then looked
            // up by the file's path.
            Calvenex.VSDP.Parser.FileScopeManager.GetScope(Main, Calvenex.VSDP.Parser.ParseStyle.Full);
            Assert.Empty(PackageUtils.ErrorHandler.GetErrors(PackageUtils.ErrorType.Parsing, Main));
        }

        [Fact]
        public void ExecutableReferencingLibrary_LinksIt_OrCompilesItsSourcesWithSkipLibraryStage_AndDllBuilds()
        {
            var Library = NewProject("Lib", "module Lib.main;\n");
            AddModule(Host, Library, "shapes.d", "int area(int w, int h) { return w * h; }\n");
            // Lib starts from the executable template and is switched to a static library through
            // its BuildType property.
            HostProjectCommands.SetProperty(Host, "BuildType", "Library", null, "Lib");
            var App = NewProject("App", "import std.stdio;\nimport Lib.shapes;\n\nvoid main() { writeln(\"area = \", area(6, 7)); }\n");
            // App references Lib by its project file, so Lib's output or sources have to reach
            // App's build.
            HostProjectCommands.AddReference(Host, Library.ProjectFile, "App");

            string Printed = Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug");
            // The library stage passes -lib to the compiler; the spaces around it keep it from
            // matching inside a longer argument.
            Assert.Contains(" -lib ", Printed);
            Assert.True(File.Exists(Output(Library, "Debug", "Lib.lib")));
            Assert.Contains("area = 42", Run(Output(App, "Debug", "App.exe")));

            HostProjectCommands.SetProperty(Host, "SkipLibraryStage", "True", null, "Lib");
            // RebuildAll cleans first, so the Lib.lib from the first build is gone, and its
            // absence below shows that the library stage was skipped.
            Printed = Build(EnvDTE.vsBuildAction.vsBuildActionRebuildAll, "Debug");
            Assert.Contains("Skipping build of 'Lib' because it is a Library", Printed);
            Assert.False(File.Exists(Output(Library, "Debug", "Lib.lib")));
            // App still links and runs, so Lib's sources reached App's compile directly.
            Assert.Contains("area = 42", Run(Output(App, "Debug", "App.exe")));

            // Reset first, so that the DLL below is built rather than skipped.
            HostProjectCommands.SetProperty(Host, "SkipLibraryStage", "False", null, "Lib");
            HostProjectCommands.SetProperty(Host, "BuildType", "DLL", null, "Lib");
            Build(EnvDTE.vsBuildAction.vsBuildActionRebuildAll, "Debug");
            Assert.True(File.Exists(Output(Library, "Debug", "Lib.dll")));
            Assert.Contains("area = 42", Run(Output(App, "Debug", "App.exe")));
        }

        [Fact]
        public void TypeError_FailsTheBuild_ErrorListHoldsTheCompilersMessageAtFileAndLine()
        {
            // On the last line, with no line end after it.
            var Project = NewProject("App", "import std.stdio;\n\nvoid main()\n{\n\tstring s = 42; }");
            string Main = Path.Combine(Project.ProjectFolder, "main.d");

            // Expected to fail; Build asserts the failure.
            string Printed = Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug", false);

            // Single also checks that the compiler error produced exactly one task for main.d.
            var Task = PackageUtils.ErrorHandler.ErrorList.Tasks.OfType<ErrorTask>().Single(t => t.Document == Main);
            Assert.Equal(TaskErrorCategory.Error, Task.ErrorCategory);
            Assert.Contains("cannot implicitly convert expression `42` of type `int` to `string`", Task.Text);
            // ErrorTask lines are zero-based: 4 is the fifth line of main.d, the one holding
            // string s = 42.
            Assert.Equal(4, Task.Line);
            // The list is shown after a build with compiler errors, one-based.
            Assert.Contains("[Error List] " + Main + "(5,", Printed);
        }

        [Fact]
        public void ConfigurationProperties_ReachTheCompiler_DocsAndArgumentFileWritten_UnittestsRun()
        {
            var Project = NewProject("App", UsesUtil);
            AddModule(Host, Project, "util.d", UtilBody + "\nunittest { import std.stdio; writeln(\"util unittest ran\"); }\n");
            // Per-project property, written as the string the property grid stores.
            HostProjectCommands.SetProperty(Host, "GenerateDocumentation", "True", null, "App");
            // The option names the argument file relative to the project folder, where it is read
            // below; it is restored even when the build fails.
            object OldArgs = SetOption("CompilerArgsPath", "release.args");
            try
            {
                Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Release");
            }
            finally
            {
                SetOption("CompilerArgsPath", OldArgs);
            }

            // One argument per line, so the flags are matched as whole lines.
            var Arguments = File.ReadAllLines(Path.Combine(Project.ProjectFolder, "release.args"));
            Assert.Contains("-O", Arguments);
            Assert.Contains("-release", Arguments);
            // Release leaves unittests out, which is why the unittest line only shows in the Debug
            // run below.
            Assert.DoesNotContain("-unittest", Arguments);
            // Documentation is written to a docs folder inside the configuration's output folder,
            // as one .html per module.
            Assert.True(File.Exists(Output(Project, "Release", Path.Combine("docs", "util.html"))));
            Assert.Contains("twice(7) = 14", Run(Output(Project, "Release", "App.exe")));

            Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug");
            // Debug compiles the unittest block, so its line shows when the program runs.
            Assert.Contains("util unittest ran", Run(Output(Project, "Debug", "App.exe")));
        }

        [Fact]
        public void UpToDate_SkipsTheCompile_AChangedFileBuilds_RebuildCompiles_CleanRemovesOutputs()
        {
            var Project = NewProject("App", UsesUtil);
            string Util = AddModule(Host, Project, "util.d", UtilBody);
            string Exe = Output(Project, "Debug", "App.exe");
            Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug");
            // Time of the first build; later steps compare against it.
            var Built = File.GetLastWriteTimeUtc(Exe);

            // Nothing changed since, so the build is skipped and the executable keeps its time.
            Assert.Contains("Skipping build of App because it was already up-to-date.", Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug"));
            Assert.Equal(Built, File.GetLastWriteTimeUtc(Exe));

            File.AppendAllText(Util, "int thrice(int x) { return 3 * x; }\n");
            // Makes the source newer than the executable even where the file system's time
            // resolution would give both the same time.
            File.SetLastWriteTimeUtc(Util, Built.AddSeconds(1));
            // The compiler's command line appears in the printed output, which shows a compile
            // really happened.
            Assert.Contains("dmd.exe", Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug"));
            Assert.True(File.GetLastWriteTimeUtc(Exe) > Built);

            Built = File.GetLastWriteTimeUtc(Exe);
            Assert.Contains("dmd.exe", Build(EnvDTE.vsBuildAction.vsBuildActionRebuildAll, "Debug"));
            // >= rather than >, since a rebuild within the clock's resolution may leave the same
            // time.
            Assert.True(File.GetLastWriteTimeUtc(Exe) >= Built);

            Build(EnvDTE.vsBuildAction.vsBuildActionClean, "Debug");
            // Clean empties the configuration's output folder but leaves the folder itself.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Exe)));
        }

        /// <summary>Build on another thread: fails when the build has not ended within a minute,
        /// instead of waiting for ever.</summary>
        private async System.Threading.Tasks.Task<string> BuildEndingAsync(EnvDTE.vsBuildAction Action, string Configuration, bool Succeeds)
        {
            // Build runs on a pool thread, so its assertion throws there and reaches this method
            // when Building is awaited.
            var Building = System.Threading.Tasks.Task.Run(() => Build(Action, Configuration, Succeeds));
            // WhenAny returns whichever task finishes first; if the one-minute delay wins,
            // Assert.Same fails while the build task is left running.
            Assert.Same(Building, await System.Threading.Tasks.Task.WhenAny(Building, System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(1))));
            return await Building;
        }

        [Fact]
        public async System.Threading.Tasks.Task Clean_OfAnOutputThatCannotBeDeleted_FailsTheClean()
        {
            var Project = NewProject("App", "void main() {}\n");
            Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug");
            string Exe = Output(Project, "Debug", "App.exe");
            // Cannot be deleted, as a running program's file on Windows: immutable, even to root.
            Process.Start("chattr", "+i \"" + Exe + "\"").WaitForExit();
            try
            {
                // The clean is expected to fail, to say so, and to end within a minute.
                Assert.Contains("An exception occurred when attempting to clean.", await BuildEndingAsync(EnvDTE.vsBuildAction.vsBuildActionClean, "Debug", false));
            }
            finally
            {
                // Cleared in any case, so the file can be deleted again and later cleans of Folder
                // are not blocked.
                Process.Start("chattr", "-i \"" + Exe + "\"").WaitForExit();
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task SkipLibraryStage_WithoutABuildType_FailsTheBuildInsteadOfWaiting()
        {
            var Project = NewProject("App", "void main() {}\n");
            // Set directly on the node, bypassing the property commands the other tests use.
            Project.SetProjectProperty("SkipLibraryStage", "True");
            Project.SetProjectProperty("BuildType", "");

            Assert.Contains("Unable to start build.", await BuildEndingAsync(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug", false));
        }

        [Fact]
        public void CompilerOptionGDC_BuildsWithGdc()
        {
            var Project = NewProject("App", UsesUtil);
            AddModule(Host, Project, "util.d", UtilBody);
            // Compiler is a global option; it is restored even if the build fails, because other
            // tests in the collection expect the old value.
            object Old = SetOption("Compiler", Compiler.GDC);
            string Printed;
            try
            {
                Printed = Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug");
            }
            finally
            {
                SetOption("Compiler", Old);
            }

            // Lines of the Build pane are tagged [Build], and the command line must start with
            // gdc.
            Assert.Contains("[Build] gdc ", Printed);
            Assert.Contains("twice(7) = 14", Run(Output(Project, "Debug", "App.exe")));
        }

        [Fact]
        public void Cv2pdbDebugger_MissingConverterWarnsAfterTheBuild_LaunchAsksForTheNativeEngine()
        {
            NewProject("App", "import std.stdio;\n\nvoid main() { writeln(\"launched\"); }\n");
            object OldDebugger = SetOption("DebuggerUsed", DebuggerUsed.cv2pdb);
            // Points at a file that is never created in Folder, so the converter is missing.
            object OldPath = SetOption("DebuggerPath", Path.Combine(Folder, "cv2pdb.exe"));
            try
            {
                Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug");
                // The missing converter is reported as a warning, not an error, so the build above
                // still succeeded.
                Assert.Contains(PackageUtils.ErrorHandler.GetErrors(PackageUtils.ErrorType.Build), e => e.Category == TaskErrorCategory.Warning && e.Description.StartsWith("The path to cv2pdb was not valid."));

                string Printed = ConsoleOutput.Of(() => HostProjectCommands.DebugLaunch(Host, "Debug", "App"));
                // The launch request the host prints names the debug engine; with cv2pdb the
                // managed and native engine is asked for.
                Assert.Contains("debug engine " + VSConstants.DebugEnginesGuids.ManagedAndNative_guid.ToString("B"), Printed);
            }
            finally
            {
                SetOption("DebuggerUsed", OldDebugger);
                SetOption("DebuggerPath", OldPath);
            }
        }

        [Fact]
        public void DebugLaunch_HostRunsTheProgramAndShowsItsOutput_ReleaseIsNotLaunchable()
        {
            NewProject("App", "import std.stdio;\n\nvoid main() { writeln(\"launched\"); }\n");
            Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug");

            bool Launched = false;
            // DebugLaunch returns whether the launch went ahead; the host prints the program's
            // output and exit code, which are captured here.
            string Printed = ConsoleOutput.Of(() => Launched = HostProjectCommands.DebugLaunch(Host, "Debug", "App"));

            Assert.True(Launched, Printed);
            Assert.Contains("launched", Printed);
            Assert.Contains("App.exe' has exited with code 0", Printed);
            // Release compiles neither debug code nor unittests: not available for debugging.
            Assert.False(HostProjectCommands.DebugLaunch(Host, "Release", "App"));
        }
    }
}
