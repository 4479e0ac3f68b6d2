/*
 * Checks that VSDPPackage, loaded by the collection's host fixture, wires itself into the host:
 * menu commands, command filters, project and editor factories and DTE event handlers. It also
 * checks what opening .d and .di files, switching windows and building then do. Sources are
 * written to a temp folder by Source and opened through the host. The host, its DTE and
 * ErrorHandler are shared by the whole collection, so tests compare only their own files and
 * errors, and finally blocks undo the errors, handlers and options they added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Calvenex.VSDP.EditorExtensions;
using Calvenex.VSDP.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Tagging;
using PackageUtils;
using VSDP.Common;
using Xunit;

namespace VSDP.Tests
{
    /// <summary>VSDPPackage in the stand-in Visual Studio (the collection's host loads it).</summary>
    [Collection(HostCollection.Name)]
    public class PackageTests
    {
        /// <summary>
        /// Command set of the package's menu commands; the IDs in the first test are looked up
        /// under it.
        /// </summary>
        private static readonly Guid Menus = new Guid("320CF991-9FAD-46AB-93E7-6F323D34A072");
        private readonly VsHost.Host Host;

        public PackageTests(HostFixture Fixture)
        {
            // One host per collection, shared with the other test classes.
            Host = Fixture.Host;
        }

        /// <summary>A source file in a lower-case path: the code lower-cases the paths it keeps, and
        /// this Mono does not map them back to other cases.</summary>
        private static string Source(string Name, string Text)
        {
            // A fixed lower-case folder under the temp path; files in it are overwritten on each
            // run.
            string Folder = Path.Combine(Path.GetTempPath(), "packagetests");
            Directory.CreateDirectory(Folder);
            string FilePath = Path.Combine(Folder, Name);
            File.WriteAllText(FilePath, Text);
            return FilePath;
        }

        [Fact]
        public void StartRegistersMenuCommandsFiltersFactoriesAndEventHandlers()
        {
            foreach (int Id in new[] { 112, 128, 144, 256, 272 })
                Assert.NotNull(Host.MenuCommands.FindCommand(new CommandID(Menus, Id)));
            // A filter type already registered is refused.
            Assert.False(DocumentListener.AddFilter<GoToDefinitionFilter>());
            Assert.False(DocumentListener.AddFilter<SignatureHelpFilter>());
            Assert.False(DocumentListener.AddFilter<DocumentationFilter>());
            Assert.False(DocumentListener.AddFilter<AddClassFilter>());
            Assert.False(DocumentListener.AddFilter<CompletionCommandFilter>());
            Assert.False(DocumentListener.AddFilter<CodeOrganizerFilter>());
            // The project factory is registered under the GUID of VSDPProjectFactory's type.
            Assert.True(Host.Registry.ProjectFactories.ContainsKey(typeof(VSDPProjectFactory).GUID));
            Assert.NotNull(Host.EditorFactoryFor(".d"));
            // .d and .di files are opened by the same factory object.
            Assert.Same(Host.EditorFactoryFor(".d"), Host.EditorFactoryFor(".di"));
            // Handler counts above zero show that the package subscribed to build begin, build
            // done and window activation.
            Assert.True(Host.DTE.BuildEvents.BeginHandlers > 0 && Host.DTE.BuildEvents.DoneHandlers > 0);
            Assert.True(Host.DTE.WindowEvents.ActivatedHandlers > 0);
        }

        [Fact]
        public void OpeningDSourcesGivesTheEditorPartsOfVsdp()
        {
            var Frame = Host.OpenDocument(Source("opened.d", "module opened;\nclass Shape\n{\n\tint Sides;\n\tint f()\n\t{\n\t\treturn Sides;\n\t}\n}\n"));
            var Document = Frame.TextView.Lines.Document;

            Assert.Equal("VSDP", Document.Buffer.ContentType.TypeName);
            // The keyword "class" must be classified with the package's VSDPKeyword type.
            Assert.Contains(Document.GetClassificationSpans(), s => s.Span.GetText() == "class" && s.ClassificationType.Classification == "VSDPKeyword");
            // An outlining region covers the class, starting at its declaration.
            Assert.Contains(Document.GetTags<IOutliningRegionTag>(), t => t.Span.GetText().StartsWith("class Shape"));
            // Opening the file makes it the DTE's active document, named by full path.
            Assert.Equal(Path.GetFullPath(Frame.Path), Host.DTE.ActiveDocument.FullName);

            var Interface = Host.OpenDocument(Source("opened.di", "module opened;\nclass Shape;\n"));
            // Interface files get the same VSDP content type.
            Assert.Equal("VSDP", Interface.TextView.Lines.Document.Buffer.ContentType.TypeName);
        }

        [Fact]
        public void SwitchingDocumentsShowsOnlyTheActiveFilesErrorsAndCompilerMessages()
        {
            // "void f( {" cannot be parsed, so opening it produces errors for the file.
            string Broken = Source("broken.d", "module broken;\nvoid f( {\n");
            string Clean = Source("clean.d", "module clean;\n");
            string Compiled = Path.GetFullPath(Source("compiled.d", "module compiled;\n"));
            var Mine = new[] { Path.GetFullPath(Broken), Path.GetFullPath(Clean), Compiled };
            // Only the error list's tasks for these three files count, so entries left by other
            // tests do not.
            Func<IEnumerable<string>> Listed = () => ErrorHandler.ErrorList.Tasks.Select(t => t.Document).Where(d => d != null && Mine.Contains(Path.GetFullPath(d)));
            try
            {
                Host.OpenDocument(Broken);
                Assert.Contains(Path.GetFullPath(Broken), Listed().Select(Path.GetFullPath));
                // A compiler message for a file that is never opened.
                ErrorHandler.AddError(new Error(null, Compiled, "compiler message", ErrorType.Compiler));

                Host.OpenDocument(Clean);
                // Activating the clean file hides the broken file's errors, while the compiler
                // message stays listed.
                Assert.DoesNotContain(Path.GetFullPath(Broken), Listed().Select(Path.GetFullPath));
                Assert.Contains(Compiled, Listed().Select(Path.GetFullPath));

                // Showing the broken file's frame again makes it active, and its errors are listed
                // again.
                Host.Documents.Frames[Path.GetFullPath(Broken)].Show();
                Assert.Contains(Path.GetFullPath(Broken), Listed().Select(Path.GetFullPath));
                Assert.Contains(Compiled, Listed().Select(Path.GetFullPath));
            }
            finally
            {
                // RemoveAll also takes out errors that are hidden at this point.
                ErrorHandler.RemoveAll(e => e.ModulePath != null && Mine.Contains(Path.GetFullPath(e.ModulePath)));
            }
        }

        [Fact]
        public void BuildRunsPreAndPostBuildCommandsAndShowsCompilerErrors()
        {
            // The package's options page, whose build command lists are set below.
            var Options = Host.DTE.get_Properties("VSDP", "VSDP");
            // A system command that echoes a marker so its place in the output can be found.
            Options.Item("PreBuildCommands").Value = new List<BuildCommand> { new BuildCommand { Name = "pre", Type = BuildCommandType.SystemCommand, Arguments = "echo PackageTests-pre" } };
            Options.Item("PostBuildCommands").Value = new List<BuildCommand> { new BuildCommand { Name = "post", Type = BuildCommandType.SystemCommand, Arguments = "echo PackageTests-post" } };
            // A message of the compiler during the build (after OnBuildBegin has cleared the list).
            EnvDTE._dispBuildEvents_OnBuildBeginEventHandler Compiler = (Scope, Action) =>
                ErrorHandler.AddError(new Error(null, Path.GetFullPath(Source("built.d", "module built;\n")), "PackageTests compiler error", ErrorType.Compiler));
            Host.DTE.BuildEvents.OnBuildBegin += Compiler;
            try
            {
                // Everything the build prints, including the error list, is captured from the
                // console.
                string Printed = ConsoleOutput.Of(() => Host.Build(EnvDTE.vsBuildAction.vsBuildActionBuild, "Debug"));

                int Pre = Printed.IndexOf("PackageTests-pre");
                int Post = Printed.IndexOf("PackageTests-post");
                // The pre-build command must run, and print, before the post-build command.
                Assert.True(Pre >= 0 && Post > Pre);
                // The error list is printed after the post-build output.
                Assert.True(Printed.IndexOf("[Error List]", Post) > Post);
                // The compiler error added during the build is still there when the list is
                // printed.
                Assert.Contains("PackageTests compiler error", Printed.Substring(Post));
            }
            finally
            {
                Host.DTE.BuildEvents.OnBuildBegin -= Compiler;
                // Empty lists, so later builds in the collection run no echo commands.
                Options.Item("PreBuildCommands").Value = new List<BuildCommand>();
                Options.Item("PostBuildCommands").Value = new List<BuildCommand>();
                ErrorHandler.RemoveAll(e => e.Description == "PackageTests compiler error");
            }
        }
    }
}
