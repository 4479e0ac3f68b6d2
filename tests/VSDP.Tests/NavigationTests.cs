/*
 * Drives the D editor's go-to-definition, navigation-bar, auto-indent, AddClass quick command and
 * documentation-comment logic directly on buffers from the shared test editor, taking the same
 * steps the command filters take. Open gives documents that FileScopeManager and ParseManager can
 * find by file path, and Buffer gives bare VSDP buffers that only CodeOrganizer edits.
 * GoToDefinition chains the full parse, the qualified name at the caret, its evaluation and the
 * navigate span. DocumentationFilter is reached by reflection on an instance made without its
 * constructor, so only the fields a test sets hold values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Calvenex.VSDP.EditorExtensions;
using Calvenex.VSDP.Parser;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using VSDP.Common;
using VsHost;
using Xunit;

namespace VSDP.Tests
{
    /// <summary>
    /// What 004's view command filters (go to definition, documentation comments, auto-indent) do
    /// without a view: they get an IWpfTextView, which cannot be made here, so their steps are taken
    /// as they take them, on .d files opened into the stand-in editor's buffer.
    /// </summary>
    [Collection(HostCollection.Name)]
    public class NavigationTests
    {
        /// <summary>
        /// Shared by every test in the class; the collection attribute keeps them on the same host
        /// as the other test classes.
        /// </summary>
        private static readonly EditorHost Editor = TestEditor.Editor;

        private static EditorDocument Open(string Name, string Text)
        {
            // The document has a file path, a buffer and a view, so lookups by path such as
            // FileScopeManager.GetScope work on it.
            return TestEditor.Open(Name, Text);
        }

        private static ITextBuffer Buffer(string Text)
        {
            // The buffer has no file behind it, so it suits only code that works on the snapshot
            // alone, such as CodeOrganizer.
            return Editor.Container.GetExportedValue<ITextBufferFactoryService>().CreateTextBuffer(Text, Editor.GetContentType("VSDP"));
        }

        /// <summary>GoToDefinitionFilter's steps for a caret at Word: the file and the span it opens.</summary>
        private static Tuple<string, int, int> GoToDefinition(EditorDocument Document, string Word)
        {
            // Full parse of the module at the buffer's file path.
            var Module = FileScopeManager.GetScope(Document.Buffer.GetFilePath(), ParseStyle.Full);
            // The caret goes to the first occurrence of Word, so Word must first appear at the use
            // being resolved; "twice(2)" skips the declaration "twice(int a)".
            int Caret = Document.Buffer.CurrentSnapshot.GetText().IndexOf(Word);
            var Name = ParseHelper.GetQualifiedName(Module, Caret, false);
            // Evaluated in the innermost scope at the caret, so names declared in the file resolve
            // before imported ones; the cast throws if the result is not an IStatement.
            var Result = (IStatement)Evaluator.EvaluateQualifiedName(Name, Module.GetScopeAtPoint(Caret));
            var Span = EditorTools.GetNavigateToSpan(Result);
            // The file comes from the statement's root module, not from the document, so an
            // imported result names the library file.
            return Tuple.Create(Result.Scope.Root.FilePath, Span.Start, Span.Length);
        }

        [Fact]
        public void GoToDefinition_LeadsToTheDeclarationInTheFile_AndInAnImportedModule()
        {
            var Document = Open("goto.d", "module goto;\nimport std.stdio;\nint twice(int a) { return a + a; }\nvoid main()\n{\n\twriteln(twice(2));\n}\n");
            // Reads the span back from disk, so it works for any file a result points into.
            Func<Tuple<string, int, int>, string> Text = t => File.ReadAllText(t.Item1).Substring(t.Item2, t.Item3);

            var Local = GoToDefinition(Document, "twice(2)");
            // Compared in lower case because the code keeps paths lower-cased.
            Assert.Equal(Document.Document.FilePath.ToLower(), Local.Item1.ToLower());
            // The first "twice" in the text is the declaration on the third line, which is where
            // the span must start.
            Assert.Equal(Document.Buffer.CurrentSnapshot.GetText().IndexOf("twice"), Local.Item2);

            var Imported = GoToDefinition(Document, "writeln");
            // Backslashes are turned into slashes so the check holds for either path separator.
            Assert.EndsWith("phobos/std/stdio.d", Imported.Item1.Replace('\\', '/'));
            Assert.Equal("writeln", Text(Imported));
        }

        [Fact]
        public void NavigationBar_TypesItLists_NavigateToTheirNameOrAnonymousStatement()
        {
            // One named type and one anonymous enum, which has no name to navigate to.
            var Document = Open("types.d", "module types;\nstruct Size { int w; }\nenum { Red, Green }\n");
            var Text = Document.Buffer.CurrentSnapshot.GetText();

            // LinearNavigator's type list, and where EditorTools.NavigateTo puts the caret on a pick.
            var Starts = ((Scope)ParseManager.GetParser(Document.Buffer).Module).GetScopes(c => c.ScopeStatement.StatementType == StatementType.Type, ChildSearchStyle.All)
                .Select(c => EditorTools.GetNavigateToSpan(c.ScopeStatement).Start);
            // A named type's span starts at its name and the anonymous enum's at its keyword, in
            // source order.
            Assert.Equal(new[] { Text.IndexOf("Size"), Text.IndexOf("enum") }, Starts);
        }

        [Fact]
        public void QuickCommandAddClass_WithNoDocumentOpen_AsksForOne()
        {
            // The cast holds only because the host's global DTE service is a HostDTE.
            var DTE = (HostDTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
            var Active = typeof(HostDTE).GetProperty("HostActiveDocument");
            // Saved so the finally block can restore it for other tests that share this DTE.
            var WasActive = Active.GetValue(DTE);
            // No document window is open.
            Active.SetValue(DTE, null);
            try
            {
                var AddClass = QuickCommandHandler.GetCommand("AddClass");
                // The callback's message is written to the console, which ConsoleOutput.Of
                // captures and returns.
                Assert.Contains("Make sure a document is open", ConsoleOutput.Of(() => AddClass.Callback(AddClass, "")));
            }
            finally
            {
                Active.SetValue(DTE, WasActive);
            }
        }

        [Fact]
        public void CodeOrganizer_ClosingBraceIndentsTheBlockByItsDepth()
        {
            // Every line starts unindented and ends in CRLF.
            var Text = Buffer("void f()\r\n{\r\nif (a)\r\n{\r\nint x =\r\n5;\r\n}\r\nint y;\r\n}\r\n");

            // CodeOrganizerFilter on '}': the block closed by the brace before the caret.
            CodeOrganizer.IndentBlock(new SnapshotPoint(Text.CurrentSnapshot, Text.CurrentSnapshot.GetText().LastIndexOf('}')));

            Assert.Equal("void f()\r\n{\r\n\tif (a)\r\n\t{\r\n\t\tint x =\r\n\t\t\t5;\r\n\t}\r\n\tint y;\r\n}\r\n", Text.CurrentSnapshot.GetText());
        }

        [Fact]
        public void CodeOrganizer_CommentLinesLeaveTheIndentOfTheLinesAfterThem()
        {
            // A line comment and a block doc comment inside the function body.
            var Text = Buffer("void f()\r\n{\r\n// note\r\n/**\r\n * Params:\r\n */\r\nint y;\r\n}\r\n");

            // As in the test above, the last '}' selects the whole function as the block.
            CodeOrganizer.IndentBlock(new SnapshotPoint(Text.CurrentSnapshot, Text.CurrentSnapshot.GetText().LastIndexOf('}')));

            // The " * " lines lose their own leading space and take the block's tab, and the text
            // inside the comment does not change the depth of "int y;".
            Assert.Equal("void f()\r\n{\r\n\t// note\r\n\t/**\r\n\t* Params:\r\n\t*/\r\n\tint y;\r\n}\r\n", Text.CurrentSnapshot.GetText());
        }

        [Fact]
        public void CodeOrganizer_EnterIndentsTheLineItEnds_AndAnUnmatchedBraceChangesNothing()
        {
            // CodeOrganizerFilter on Enter: the line before the caret's new line, after the line above it.
            Func<string, string> Enter = Before =>
            {
                var Text = Buffer(Before);
                // Length - 1 is the final '\n', so the last line is the one re-indented, measured
                // against the line above it.
                CodeOrganizer.IndentLine(new SnapshotPoint(Text.CurrentSnapshot, Text.CurrentSnapshot.Length - 1));
                return Text.CurrentSnapshot.GetText();
            };
            // A line ending in '{' gives the next line one more tab than its own indent.
            Assert.Equal("\tif (a) {\r\n\t\tint x;\r\n", Enter("\tif (a) {\r\nint x;\r\n"));
            // An empty line after an opening brace still gets the deeper indent.
            Assert.Equal("\t{\r\n\t\t\r\n", Enter("\t{\r\n\r\n"));
            // A closing brace at depth zero leaves the next line at zero rather than lowering it
            // further.
            Assert.Equal("}\r\nint x;\r\n", Enter("}\r\nint x;\r\n"));
            // After "\t}" the next line takes the brace's own indent of one tab.
            Assert.Equal("\t}\r\n\tint x;\r\n", Enter("\t}\r\nint x;\r\n"));

            // Lines closing what they open take no level away below none either.
            var OneLiners = Buffer("void f() {\r\nif (a) { x(); }\r\nif (b) { y(); }\r\nz();\r\n}");
            // Nothing is asserted here; the block must only be indented without an exception.
            CodeOrganizer.IndentBlock(new SnapshotPoint(OneLiners.CurrentSnapshot, OneLiners.CurrentSnapshot.Length - 1));

            var Unmatched = Buffer("int y;\r\n}");
            CodeOrganizer.IndentBlock(new SnapshotPoint(Unmatched.CurrentSnapshot, Unmatched.CurrentSnapshot.Length - 1));
            // A closing brace with no opening brace leaves the text as it was.
            Assert.Equal("int y;\r\n}", Unmatched.CurrentSnapshot.GetText());
        }

        /// <summary>
        /// DocumentationFilter's checks after an opener is typed above a declaration: the line before
        /// the caret is the opener, and the statement after it is the declaration. The filter is made
        /// as DocumentListener makes it before its constructor runs, and given the module its
        /// constructor takes, since its view cannot be made here.
        /// </summary>
        [Theory]
        [InlineData("///")]
        [InlineData("/**")]
        [InlineData("/++")]
        public void DocumentationFilter_TypedOpenerIsSeen_AndTheDeclarationBelowIsFound(string Opener)
        {
            // The blank line between "int a;" and add is where the opener is typed.
            var Document = Open("doc.d", "module doc;\nint a;\n\nint add(int x, int y) { return x + y; }\n");
            // No constructor runs, so every field but the one set below stays at its default.
            var Filter = (DocumentationFilter)FormatterServices.GetUninitializedObject(typeof(DocumentationFilter));
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(DocumentationFilter).GetField("ActiveFile", Private).SetValue(Filter, FileScopeManager.GetScope(Document.Buffer.GetFilePath(), ParseStyle.Full));
            // At is the start of the empty line, one past the first '\n' of "\n\n".
            int At = Document.Buffer.CurrentSnapshot.GetText().IndexOf("\n\n") + 1;
            Document.Buffer.Insert(At, "\t" + Opener);
            // Waits so that GetNextStatement sees the parse of the text with the opener in it.
            ParseManager.GetParser(Document.Buffer).WaitForReparse();
            // At + 4 is just after the tab and the three-character opener, at the end of that
            // line.
            var Caret = new SnapshotPoint(Document.Buffer.CurrentSnapshot, At + 4);
            Func<string, object, object> Call = (Name, Argument) => typeof(DocumentationFilter).GetMethod(Name, Private).Invoke(Filter, new[] { Argument });

            // Caret - 1 is the opener's last character, so GetLine returns the opener's line.
            string Line = (string)Call("GetLine", Caret - 1);
            Assert.Equal("\t" + Opener, Line);
            // Trimmed because IsDocComment gets the opener without its leading tab.
            Assert.True((bool)Call("IsDocComment", Line.Trim()));
            // The next statement after the caret is add; a lies before it.
            Assert.Equal("add", ((IStatement)Call("GetNextStatement", Caret)).GetName());
        }

        /// <summary>The editor's own Enter, behind the filter: a line break at the caret.</summary>
        private class EditorEnter : Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget
        {
            /// <summary>
            /// The view whose buffer and caret Exec uses.
            /// </summary>
            private readonly ITextView View;

            public EditorEnter(ITextView View)
            {
                this.View = View;
            }

            public int Exec(ref Guid Group, uint ID, uint Options, IntPtr Input, IntPtr Output)
            {
                // Inserts a CRLF at the caret whatever the command, since the filter passes RETURN
                // on to Next.
                View.TextBuffer.Insert(View.Caret.Position.BufferPosition, "\r\n");
                // Zero is S_OK, so the filter treats the line break as done.
                return 0;
            }

            public int QueryStatus(ref Guid Group, uint Count, Microsoft.VisualStudio.OLE.Interop.OLECMD[] Commands, IntPtr Text)
            {
                // Reports success without changing Commands.
                return 0;
            }
        }

        [Fact]
        public void DocumentationFilter_EnterInADocCommentLine_ContinuesTheCommentWithTheTextAfterTheCaret()
        {
            // The doc comment line is indented with a tab, which the continued line must copy.
            var Document = Open("enter.d", "module enter;\n\t/// Adds two numbers.\nint add(int a, int b) { return a + b; }\n");
            var Filter = (DocumentationFilter)FormatterServices.GetUninitializedObject(typeof(DocumentationFilter));
            // View is set because Exec reads the caret and buffer from it.
            typeof(DocumentationFilter).GetField("View", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Filter, Document.View);
            Filter.Next = new EditorEnter(Document.View);
            // The caret sits just before "two", in the middle of the comment line.
            Document.View.Caret.MoveTo(new SnapshotPoint(Document.Buffer.CurrentSnapshot, Document.Buffer.CurrentSnapshot.GetText().IndexOf("two")));

            Guid Std2K = Microsoft.VisualStudio.VSConstants.VSStd2K;
            // RETURN in the VSStd2K group; the filter lets Next break the line, then starts the
            // new line with the comment's indent and "/// ".
            Filter.Exec(ref Std2K, (uint)Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.RETURN, 0, IntPtr.Zero, IntPtr.Zero);

            // "Adds " keeps its trailing space, the break inserted by Next is CRLF while the rest
            // stays LF, and "two numbers." moves to the continued line.
            Assert.Equal("module enter;\n\t/// Adds \r\n\t/// two numbers.\nint add(int a, int b) { return a + b; }\n", Document.Buffer.CurrentSnapshot.GetText());
        }

        [Fact]
        public void DocumentationFilter_SkeletonListsTheParameters_WithTheDocumentationOfFieldsOfTheirName()
        {
            // size has a doc comment and count does not; both are also parameter names of grow.
            var Document = Open("skeleton.d", "module skeleton;\nclass C\n{\n\t/// The size.\n\tint size;\n\tint count;\n\t///\n\tvoid grow(int size, int count) { }\n}\n");
            var Grow = FileScopeManager.GetScope(Document.Buffer.GetFilePath(), ParseStyle.Full).GetStatements(c => c.GetName() == "grow", true).First();
            var Filter = FormatterServices.GetUninitializedObject(typeof(DocumentationFilter));
            // Called on an uninitialized filter, so it must rely only on the statement it is
            // given.
            var Skeleton = (string)typeof(DocumentationFilter).GetMethod("GetSkeletonDocumentaton", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Filter, new object[] { Grow });
            // The point just after the "///" opener above grow, whose line indent is one tab.
            var Opener = new SnapshotPoint(Document.Buffer.CurrentSnapshot, Document.Buffer.CurrentSnapshot.GetText().IndexOf("///\n\tvoid") + 3);

            // Lines after the first take the opener's tab and "/// "; size takes the field's
            // documentation, and count, which has none, is left empty after "= ".
            Assert.Equal("/// \r\n\t/// Params:\r\n\t/// \tsize = The size.\r\n\t/// \tcount = ", DocumentationFilter.FixDocumentation(Skeleton, Opener));
        }
    }
}
