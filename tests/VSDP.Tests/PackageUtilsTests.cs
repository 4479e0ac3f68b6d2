/*
 * Tests PackageUtils on its own: ScopeStringBuffer and the spans that shift with its edits,
 * ErrorHandler's errors and the tasks it shows in the error list, OutputWindow's panes and
 * writers, and BuildCommand's system commands, launched programs and scripts. ErrorHandler is
 * static and shared by the collection, so every test uses descriptions that begin with
 * "Foundation" and its own test name, finds only its own errors and tasks with ErrorsWith and
 * TasksWith, and removes what it added. The build command tests call seq, echo with stderr
 * redirection and /usr/bin/env.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using PackageUtils;
using Xunit;

namespace VSDP.Tests
{
    [Collection(HostCollection.Name)]
    public class PackageUtilsTests
    {
        /// <summary>
        /// Used here only as a path that errors are filed under.
        /// </summary>
        private static readonly string Module = Path.Combine(Path.GetTempPath(), "FoundationModule.d");

        private static Error[] ErrorsWith(string Description)
        {
            // GetErrors leaves hidden errors out, so hiding shows up as an empty result.
            return PackageUtils.ErrorHandler.GetErrors().Where(e => e.Description == Description).ToArray();
        }

        private static ErrorTask[] TasksWith(string Description)
        {
            // Tasks in the error list whose text equals the description, skipping other task
            // types.
            return PackageUtils.ErrorHandler.ErrorList.Tasks.OfType<ErrorTask>().Where(t => t.Text == Description).ToArray();
        }

        // Tracked text spans

        [Fact]
        public void ScopeSpanFollowsItsBufferAndUntrackedSpanDoesNot()
        {
            // "main" is 4 to 8, with the end exclusive.
            var Buffer = new ScopeStringBuffer("int main;");
            var Tracked = new ScopeSpan(Buffer, 4, 8);
            var Untracked = new UntrackedScopeSpan(Buffer, 4, 8);

            // An insert before the span moves it to 5 to 9, so its text stays "main".
            Buffer.Insert(0, ' ');
            Assert.Equal("main", Tracked.GetText());
            Buffer.Remove(0);
            // Removing the space puts it back at 4 to 8, and the seven characters of "static "
            // then move it to 11 to 15.
            Buffer.BulkInsert(0, "static ");
            Assert.Equal(new[] { 11, 15 }, new[] { Tracked.Start, Tracked.End });
            Assert.Equal("main", Tracked.GetText());
            // The untracked span keeps 4 to 8, even though the text there has changed.
            Assert.Equal(new[] { 4, 8 }, new[] { Untracked.Start, Untracked.End });
            // Clearing the buffer collapses a tracked span to 0 to 0.
            Buffer.Clear();
            Assert.Equal(new[] { 0, 0 }, new[] { Tracked.Start, Tracked.End });
        }

        [Fact]
        public void InsertAtStartPushesSpanAndInsertAtEndGrowsIt()
        {
            var Buffer = new ScopeStringBuffer("abcdef");
            // The span 2 to 4 holds "cd".
            var Span = new ScopeSpan(Buffer, 2, 4);

            // An insert at the span's start pushes it to 3 to 5, leaving "cd" in "abxcdef".
            Buffer.Insert(2, 'x');
            Assert.Equal("cd", Span.GetText());
            // An insert at the span's end, 5, grows it to 3 to 6, giving "cdy".
            Buffer.Insert(5, 'y');
            Assert.Equal("cdy", Span.GetText());
            // A start after the end is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ScopeSpan(Buffer, 3, 2));
            // An end past the buffer's length is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ScopeSpan(Buffer, 0, Buffer.Length + 1));
        }

        [Fact]
        public void RemoveAtStartShrinksSpanAndRemoveAtEndLeavesIt()
        {
            // Two spaces: Int is 0 to 3 and Bar is 5 to 8.
            var Buffer = new ScopeStringBuffer("int  bar;");
            var Int = new ScopeSpan(Buffer, 0, 3);
            var Bar = new ScopeSpan(Buffer, 5, 8);

            // Removing index 3, at Int's end, leaves Int as it was and moves Bar to 4 to 7 in "int
            // bar;".
            Buffer.Remove(3);
            Assert.Equal("int", Int.GetText());
            // Removing index 4, Bar's first character, shrinks Bar to 4 to 6, "ar".
            Buffer.Remove(4);
            Assert.Equal(new[] { 4, 6 }, new[] { Bar.Start, Bar.End });
            Assert.Equal("ar", Bar.GetText());
        }

        [Fact]
        public void SettingTheTextOfATrackedSpansBufferKeepsOneNotification()
        {
            var Buffer = new ScopeStringBuffer("int main;");
            var Span = new ScopeSpan(Buffer, 4, 8);

            // After the buffer's text is set again, the span must still move by exactly one for
            // one removal: 4 to 8 becomes 3 to 7, "main".
            Span.SetStringBufferText("int main;");
            Buffer.Remove(0);
            Assert.Equal("main", Span.GetText());
        }

        // Error list

        [Fact]
        public void ErrorListShowsHidesAndRemovesErrors()
        {
            // "module a;" and its '\n' take ten characters, so index 18 is the 'y' on the second
            // line, at column 8.
            var Buffer = new ScopeStringBuffer("module a;\nint x = y;");
            var Error = new Error(new ScopeSpan(Buffer, 18, 19), Module, "FoundationList undefined y", ErrorType.Parsing, TaskErrorCategory.Error);

            Assert.True(PackageUtils.ErrorHandler.AddError(Error));
            // An error with the same span, path, description and type is a duplicate: AddError
            // returns false and no second task appears.
            Assert.False(PackageUtils.ErrorHandler.AddError(new Error(new ScopeSpan(Buffer, 18, 19), Module, Error.Description, ErrorType.Parsing, TaskErrorCategory.Error)));
            var Task = Assert.Single(TasksWith(Error.Description));
            Assert.Equal(Path.GetFullPath(Module), Task.Document);
            Assert.Equal(new[] { 1, 8 }, new[] { Task.Line, Task.Column });
            Assert.Equal(TaskErrorCategory.Error, Task.ErrorCategory);
            // GetErrors matches types as flags against the mask and compares the path exactly.
            Assert.Contains(Error, PackageUtils.ErrorHandler.GetErrors(ErrorType.Parsing | ErrorType.Build, Module));
            Assert.DoesNotContain(Error, PackageUtils.ErrorHandler.GetErrors(ErrorType.Build, Module));
            Assert.DoesNotContain(Error, PackageUtils.ErrorHandler.GetErrors(ErrorType.All, Module + "x"));

            // Hiding takes the error out of both GetErrors and the error list; UnHideAll brings
            // both back.
            PackageUtils.ErrorHandler.HideAll(e => e == Error);
            Assert.Empty(ErrorsWith(Error.Description));
            Assert.Empty(TasksWith(Error.Description));
            PackageUtils.ErrorHandler.UnHideAll(e => e == Error);
            Assert.Single(ErrorsWith(Error.Description));
            Assert.Single(TasksWith(Error.Description));

            // Removing takes out both the error and its task.
            PackageUtils.ErrorHandler.RemoveError(Error);
            Assert.Empty(ErrorsWith(Error.Description));
            Assert.Empty(TasksWith(Error.Description));
        }

        [Fact]
        public void RemovingAnEqualErrorRemovesTheShownTask()
        {
            var Shown = new Error(null, Module, "FoundationEqual shown", ErrorType.Parsing);
            PackageUtils.ErrorHandler.AddError(Shown);

            // Removal goes by equality, so a new but equal instance removes the shown error and
            // its task.
            PackageUtils.ErrorHandler.RemoveError(new Error(null, Module, Shown.Description, ErrorType.Parsing));
            Assert.Empty(ErrorsWith(Shown.Description));
            Assert.Empty(TasksWith(Shown.Description));
        }

        [Fact]
        public void ClearingAnErrorWhoseTaskTheUserDeletedLetsItBeShownAgain()
        {
            var Deleted = new Error(null, Module, "FoundationDeleted", ErrorType.IntelliSense);
            PackageUtils.ErrorHandler.AddError(Deleted);
            // The user deletes the task in the error list, which takes it from the provider.
            PackageUtils.ErrorHandler.ErrorList.Tasks.Remove(Assert.Single(TasksWith(Deleted.Description)));

            // The error is still forgotten even though its task was already taken from the list.
            PackageUtils.ErrorHandler.RemoveAll(e => e.Description == Deleted.Description);
            Assert.Empty(ErrorsWith(Deleted.Description));
            // Because it was forgotten, an equal error counts as new again and gets a fresh task.
            Assert.True(PackageUtils.ErrorHandler.AddError(new Error(null, Module, Deleted.Description, ErrorType.IntelliSense)));
            Assert.Single(TasksWith(Deleted.Description));
            PackageUtils.ErrorHandler.RemoveError(Deleted);
        }

        [Fact]
        public void RemoveAllAlsoDropsHiddenErrors()
        {
            var Hidden = new Error(null, Module, "FoundationRemoveAll hidden", ErrorType.IntelliSense);
            PackageUtils.ErrorHandler.AddError(Hidden);
            PackageUtils.ErrorHandler.HideAll(e => e == Hidden);

            // RemoveAll reaches hidden errors too, so UnHideAll afterwards has nothing to bring
            // back.
            PackageUtils.ErrorHandler.RemoveAll(e => e.Description.StartsWith("FoundationRemoveAll"));
            PackageUtils.ErrorHandler.UnHideAll(e => e == Hidden);
            Assert.Empty(ErrorsWith(Hidden.Description));
        }

        [Fact]
        public void ClearAllBuildErrorsKeepsParsingErrorsAndOnlyParsingTasksCanBeDeleted()
        {
            var Compiler = new Error(null, Module, "FoundationClear compiler", ErrorType.Compiler);
            var Build = new Error(null, Module, "FoundationClear build", ErrorType.Build);
            var Parsing = new Error(null, Module, "FoundationClear parsing", ErrorType.Parsing);
            PackageUtils.ErrorHandler.AddError(Compiler);
            PackageUtils.ErrorHandler.AddError(Build);
            PackageUtils.ErrorHandler.AddError(Parsing);
            // Build tasks cannot be deleted by the user, while parsing tasks can.
            Assert.False(Assert.Single(TasksWith(Build.Description)).CanDelete);
            Assert.True(Assert.Single(TasksWith(Parsing.Description)).CanDelete);

            // Compiler and build errors are cleared; parsing errors stay.
            PackageUtils.ErrorHandler.ClearAllBuildErrors();
            Assert.Empty(ErrorsWith(Compiler.Description));
            Assert.Empty(ErrorsWith(Build.Description));
            Assert.Single(ErrorsWith(Parsing.Description));
            PackageUtils.ErrorHandler.RemoveError(Parsing);
        }

        // Output window

        [Fact]
        public void OutputWindowsWriteToTheirHostPanes()
        {
            // In the host each pane prints its lines to the console, prefixed by the pane's name
            // in brackets.
            string Printed = ConsoleOutput.Of(() =>
            {
                OutputWindow.Default.WriteLine("FoundationOutput default");
                OutputWindow.Parser.WriteLine("FoundationOutput parser");
                OutputWindow.Errors.WriteLine("FoundationOutput errors");
                // WriteOutput adds no line break, so the text carries its own.
                OutputWindow.Build.WriteOutput("FoundationOutput build\n");
            });

            Assert.Contains("[VSDP] FoundationOutput default\n", Printed);
            Assert.Contains("[Parser] FoundationOutput parser\n", Printed);
            Assert.Contains("[Errors] FoundationOutput errors\n", Printed);
            Assert.Contains("[Build] FoundationOutput build\n", Printed);
        }

        [Fact]
        public void OutputWindowWritesToConsoleWithoutHost()
        {
            // Another application domain has its own static state, and no package is sited in it.
            var Domain = AppDomain.CreateDomain("NoHost", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The console is captured in a callback run before the one that touches
                // OutputWindow.
                Domain.DoCallBack(CaptureConsole);
                Domain.DoCallBack(WriteWithoutHost);
                // The captured text comes back as a string through the domain's data, since it is
                // read from another domain.
                var Printed = (string)Domain.GetData("Printed");
                // With no host pane, OutputWindow reports the missing window and writes the line
                // to the console.
                Assert.Contains("Window was null", Printed);
                Assert.Contains("FoundationNoHost\n", Printed);
            }
            finally
            {
                // Unloading drops the domain's static state and its console redirection.
                AppDomain.Unload(Domain);
            }
        }

        private static void CaptureConsole()
        {
            var Writer = new StringWriter();
            Console.SetOut(Writer);
            // Kept in the domain's data so that the next callback, run in the same domain, can
            // read it.
            AppDomain.CurrentDomain.SetData("Console", Writer);
        }

        private static void WriteWithoutHost()
        {
            // A callback of its own: Mono may set OutputWindow's statics up as soon as it compiles
            // a method that uses them, and they must find the console already captured.
            OutputWindow.Build.WriteLine("FoundationNoHost");
            // The StringWriter's ToString returns everything written to the console so far.
            AppDomain.CurrentDomain.SetData("Printed", AppDomain.CurrentDomain.GetData("Console").ToString());
        }

        [Fact]
        public void FailingOutputWriterIsDropped()
        {
            var Failing = new StreamWriter(new MemoryStream());
            // Disposed before it is added, so writing to it throws an ObjectDisposedException.
            Failing.Dispose();
            OutputWindow.AddOutputWriter(Failing);

            // The write goes to every writer; the one that throws is dropped.
            ConsoleOutput.Of(() => OutputWindow.Default.WriteLine("FoundationWriter"));
            // False shows the writer was already removed by the failed write.
            Assert.False(OutputWindow.RemoveOutputWriter(Failing));
        }

        // Build commands

        [Fact]
        public void SystemCommandRunsThroughCmd()
        {
            // One line to standard output and one to standard error.
            var Command = new BuildCommand { Name = "FoundationSystem", Type = BuildCommandType.SystemCommand,
                Arguments = "echo FoundationSystem out; echo FoundationSystem err >&2" };

            string Printed = ConsoleOutput.Of(() => Command.Execute(new Dictionary<string, string>()));

            // Each line of standard output is printed as "[Build] <Name> Output: <line>".
            Assert.Contains("[Build] FoundationSystem Output: FoundationSystem out\n", Printed);
            // A line on standard error becomes a build error of the Error category.
            var Error = Assert.Single(ErrorsWith("FoundationSystem err"));
            Assert.Equal(ErrorType.Build, Error.ErrorType);
            Assert.Equal(TaskErrorCategory.Error, Error.Category);
            PackageUtils.ErrorHandler.RemoveError(Error);
        }

        [Fact]
        public void SystemCommandWithMoreOutputThanThePipeHoldsFinishes()
        {
            // 20000 lines, more than a pipe holds, so output that is not read as it arrives would
            // stall the command.
            var Command = new BuildCommand { Name = "FoundationLong", Type = BuildCommandType.SystemCommand, Arguments = "seq 1 20000" };

            // Run on a task so a stalled command fails the wait below instead of blocking the test
            // run.
            var Run = System.Threading.Tasks.Task.Run(() => ConsoleOutput.Of(() => Command.Execute(new Dictionary<string, string>())));

            Assert.True(Run.Wait(TimeSpan.FromMinutes(1)));
            // The last line must be printed, so all of the output was read.
            Assert.Contains("[Build] FoundationLong Output: 20000\n", Run.Result);
        }

        [Fact]
        public void LaunchProgramGetsTheVariables()
        {
            // env prints its environment, one variable per line.
            var Command = new BuildCommand { Name = "FoundationLaunch", Type = BuildCommandType.LaunchProgram, Arguments = "/usr/bin/env" };

            string Printed = ConsoleOutput.Of(() => Command.Execute(new Dictionary<string, string> { { "FoundationConfiguration", "Debug" } }));

            // The dictionary passed to Execute is set in the program's environment.
            Assert.Contains("[Build] FoundationLaunch Output: FoundationConfiguration=Debug\n", Printed);
            // IsShardPackage=1 is set in the environment as well.
            Assert.Contains("[Build] FoundationLaunch Output: IsShardPackage=1\n", Printed);
        }

        [Fact]
        public void FailingCommandBecomesAWarning()
        {
            var Command = new BuildCommand { Name = "FoundationMissing", Type = BuildCommandType.LaunchProgram, Arguments = "/nonexistent/FoundationMissing" };

            // A program that does not exist cannot be launched, and Execute does not throw.
            Command.Execute(new Dictionary<string, string>());

            // The failure is filed as a build error whose description starts with "Execution of
            // BuildCommand" and the command's name.
            var Warning = Assert.Single(PackageUtils.ErrorHandler.GetErrors(ErrorType.Build),
                e => e.Description.StartsWith("Execution of BuildCommand FoundationMissing failed."));
            Assert.Equal(TaskErrorCategory.Warning, Warning.Category);
            PackageUtils.ErrorHandler.RemoveError(Warning);
        }

        [Fact]
        public void CSharpScriptShowsItsMessageBox()
        {
            var Command = new BuildCommand { Name = "FoundationScript", Type = BuildCommandType.CSharpScript, Arguments = "script.csx" };

            // Null variables are accepted for a script command.
            string Printed = ConsoleOutput.Of(() => Command.Execute(null));

            // In the host the message box's caption and text are printed to the console.
            Assert.Contains("Not Implemented: C# Scripts Not Yet Implemented", Printed);
        }
    }
}
