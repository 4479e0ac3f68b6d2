/*
 * Tests the VSDP editor extensions on D source opened through TestEditor: the classifier, the
 * outlining and error taggers, the brace matcher, the word highlighter, smart tags and the parse
 * manager. Each test opens its own document and then moves a caret or edits the buffer. After an
 * edit it calls WaitForReparse on the buffer's parser before reading tags, because tags that
 * depend on a parse change only once that reparse has run. TagsChanged counters check that taggers
 * announce a reparse. The last tests check that the parse manager keeps one parser per buffer,
 * gives none to a buffer without a text document, and holds no closed buffer alive.
 */
using System;
using System.IO;
using System.Linq;
using Calvenex.VSDP.EditorExtensions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using VSDP.Common;
using VsHost;
using Xunit;

namespace VSDP.Tests
{
    /// <summary>
    /// The editor parts of 004, composed with the stand-in editor as Visual Studio composes them,
    /// on .d files opened into the stand-in's buffer and view.
    /// </summary>
    [Collection(HostCollection.Name)]
    public class EditorTests
    {
        /// <summary>
        /// One host is shared by every test in the collection; tests reach its composition
        /// container through it.
        /// </summary>
        private static readonly EditorHost Editor = TestEditor.Editor;

        private static EditorDocument Open(string Name, string Text)
        {
            return TestEditor.Open(Name, Text);
        }

        /// <summary>
        /// Puts the view's caret at the first occurrence of Before in the current snapshot, moved
        /// Offset characters on.
        /// </summary>
        private static void MoveCaret(EditorDocument Document, string Before, int Offset = 0)
        {
            var Snapshot = Document.Buffer.CurrentSnapshot;
            Document.View.Caret.MoveTo(new SnapshotPoint(Snapshot, Snapshot.GetText().IndexOf(Before) + Offset));
        }

        [Fact]
        public void Classifier_ColoursTokensAndWhatNamesName()
        {
            // Each line holds one kind of token or name; Missing is declared nowhere, so it should
            // classify as an unknown symbol.
            var Document = Open("colours.d", "module colours;\n// note\nclass Widget { }\nstruct Size { int w; }\nalias Size Area;\nWidget w;\nArea a = \"text\";\nint n = 42;\nMissing m;\n");

            // Maps each span's start position to its classification name; ToDictionary throws if
            // two spans start at one position, so the test also requires one span per start.
            var Spans = Document.GetClassificationSpans().ToDictionary(s => s.Span.Start.Position, s => s.ClassificationType.Classification);
            var Text = Document.Buffer.CurrentSnapshot.GetText();
            // At looks up the span starting at the first occurrence of a phrase, so "Widget w"
            // picks the use of Widget rather than its declaration. Names are thus checked by what
            // they refer to: a class, a struct and an alias.
            Func<string, string> At = Word => Spans[Text.IndexOf(Word)];
            Assert.Equal("VSDPKeyword", At("module"));
            Assert.Equal("VSDPComment", At("// note"));
            Assert.Equal("VSDPClass", At("Widget w"));
            Assert.Equal("VSDPStruct", At("Size Area"));
            Assert.Equal("VSDPAlias", At("Area a"));
            Assert.Equal("VSDPString", At("\"text\""));
            Assert.Equal("VSDPNumber", At("42"));
            Assert.Equal("VSDPPrimitive", At("int n"));
            Assert.Equal("VSDPUnknownSymbol", At("Missing"));
        }

        [Fact]
        public void RegionTagger_FoldsScopesLongerThanThreeLines_AndFollowsReparses()
        {
            // Long holds three member lines and Short only one, so only Long should give a region.
            var Document = Open("outline.d", "module outline;\nclass Long\n{\n    int a;\n    int b;\n    int c;\n}\nclass Short\n{\n    int a;\n}\n");
            var Tagger = Document.Taggers<IOutliningRegionTag>().Single();
            int Changed = 0;
            // Counts TagsChanged so the test can show the tagger announced the reparse after the
            // edit.
            Tagger.TagsChanged += (s, e) => Changed++;

            // The collapsed form is the declaration text with its protection, not the source line
            // "class Long".
            Assert.Equal(new[] { "public class Long" }, Document.GetTags<IOutliningRegionTag>().Select(t => t.Tag.CollapsedForm.ToString()));

            // Appends a function whose body is as long as Long's, so a second region should appear
            // after the reparse.
            Document.Buffer.Insert(Document.Buffer.CurrentSnapshot.Length, "void f()\n{\n    int x;\n    int y;\n    int z;\n}\n");
            // Outlining follows the parse, so the tags are read only after the reparse has
            // finished.
            ParseManager.GetParser(Document.Buffer).WaitForReparse();

            Assert.True(Changed > 0);
            var Regions = Document.GetTags<IOutliningRegionTag>();
            Assert.Equal(2, Regions.Count);
            // Regions come back in document order, so the appended function is second.
            Assert.StartsWith("void f()", Regions[1].Span.GetText());
        }

        [Fact]
        public void ErrorTagger_TagsParseErrors_AndFollowsReparses()
        {
            // The parameter list lacks its ")", which the parser reports as a syntax error.
            var Document = Open("errors.d", "module errors;\nvoid f(int a\n{\n}\n");
            int Changed = 0;
            Document.Taggers<ErrorTag>().Single().TagsChanged += (s, e) => Changed++;

            var Errors = Document.GetTags<ErrorTag>();
            Assert.NotEmpty(Errors);
            Assert.All(Errors, e => Assert.Equal("syntax error", e.Tag.ErrorType));

            var Text = Document.Buffer.CurrentSnapshot.GetText();
            // "int a" is 5 characters, so the ")" lands right after it and closes the parameter
            // list; the errors should then go.
            Document.Buffer.Insert(Text.IndexOf("int a") + 5, ")");
            ParseManager.GetParser(Document.Buffer).WaitForReparse();

            Assert.True(Changed > 0);
            Assert.Empty(Document.GetTags<ErrorTag>());
        }

        [Fact]
        public void BraceMatcher_MarksTheBracketAtTheCaretAndItsMatch()
        {
            var Document = Open("braces.d", "module braces;\nint f(int a) { return (a + 1) * 2; }\nint g = (1;\n");
            // HighlighterTag derives from TextMarkerTag, so word highlights are filtered out to
            // leave only the brace marks, sorted by position.
            Func<int[]> Marked = () => Document.GetTags<TextMarkerTag>().Where(t => !(t.Tag is HighlighterTag)).Select(t => t.Span.Start.Position).OrderBy(p => p).ToArray();
            var Text = Document.Buffer.CurrentSnapshot.GetText();
            var Opening = Text.IndexOf("(a + 1)");
            var Closing = Text.IndexOf(") * 2");

            // A caret on an opening bracket marks it and its match.
            MoveCaret(Document, "(a + 1)");
            Assert.Equal(new[] { Opening, Closing }, Marked());

            // Just after a closing bracket still marks it.
            MoveCaret(Document, ") * 2", 1);
            Assert.Equal(new[] { Opening, Closing }, Marked());

            // "(1;" never closes, so nothing is marked.
            MoveCaret(Document, "(1;");
            Assert.Empty(Marked());
        }

        [Fact]
        public void Highlighter_MarksEveryWholeWordUnderTheCaret()
        {
            var Document = Open("words.d", "module words;\nint count;\nint counter;\nvoid f() { count = count + 1; }\n");

            // Two characters into "count" of the declaration. Only the three whole-word "count"s
            // are tagged; "counter" is not.
            MoveCaret(Document, "count;", 2);
            var Tags = Document.GetTags<HighlighterTag>();
            Assert.Equal(3, Tags.Count);
            Assert.All(Tags, t => Assert.Equal("count", t.Span.GetText()));

            // The first " = count" starts right after the first "count" in f, so a caret at a
            // word's end still selects that word.
            MoveCaret(Document, " = count");
            Assert.Equal(3, Document.GetTags<HighlighterTag>().Count);

            // A caret on "+" is on no word, so nothing is highlighted.
            MoveCaret(Document, "+ 1");
            Assert.Empty(Document.GetTags<HighlighterTag>());
        }

        [Fact]
        public void ViewTaggers_InASecondViewOfTheBuffer_FollowThatViewsCaret()
        {
            var Document = Open("views.d", "module views;\nint count;\nint other = (count);\nMissing m;\nUnknown u;\n");
            var Snapshot = Document.Buffer.CurrentSnapshot;
            var Text = Snapshot.GetText();
            // The whole snapshot as one span, so each tagger returns every tag it has.
            var All = new NormalizedSnapshotSpanCollection(new SnapshotSpan(Snapshot, 0, Text.Length));
            // A second view of the same buffer whose caret moves independently of the first
            // view's.
            var Second = new EditorTextView(Document.Buffer);
            // Finds the exported view tagger provider by its class name and creates its tagger for
            // the second view.
            Func<string, ITagger<ITag>> Tagger = Name => Editor.Container.GetExportedValues<IViewTaggerProvider>().Single(p => p.GetType().Name == Name).CreateTagger<ITag>(Second, Document.Buffer);
            var Braces = Tagger("BraceMatcherProvider");
            var Words = Tagger("HighlighterTaggerProvider");
            var SmartTags = new SmartTaggerProvider();
            // The first view gets a smart tagger too, with its caret put on Missing next. The
            // second view's result must then come from its own caret, not the first view's.
            SmartTags.CreateTagger<ActionTag>(Document.View, Document.Buffer);
            var Smart = SmartTags.CreateTagger<ActionTag>(Second, Document.Buffer);
            MoveCaret(Document, "Missing");

            Second.Caret.MoveTo(new SnapshotPoint(Snapshot, Text.IndexOf("(count)")));
            // Tags are ordered by their text, so the pair comes out as "(" then ")".
            Assert.Equal(new[] { "(", ")" }, Braces.GetTags(All).Select(t => t.Span.GetText()).OrderBy(t => t));
            Second.Caret.MoveTo(new SnapshotPoint(Snapshot, Text.IndexOf("other")));
            // "other" occurs once, so it is the only highlight.
            Assert.Equal(new[] { "other" }, Words.GetTags(All).Select(t => t.Span.GetText()));
            // The smart tag of an unknown name is the one under this view's caret.
            Second.Caret.MoveTo(new SnapshotPoint(Snapshot, Text.IndexOf("Unknown")));
            Assert.Equal(new[] { "Unknown" }, Smart.GetTags(All).Select(t => t.Span.GetText()));
        }

        [Fact]
        public void Parser_EditsReachTheModule_AndWaitForReparseReturnsAfterTheReparse()
        {
            var Document = Open("parse.d", "module parse;\nint first;\n");
            var Parser = ParseManager.GetParser(Document.Buffer);
            // GetParser hands out the same parser every time for a buffer.
            Assert.Same(Parser, ParseManager.GetParser(Document.Buffer));
            int Reparsed = 0;
            Parser.ScopeReparsed += s => Reparsed++;

            Document.Buffer.Replace(new Span(Document.Buffer.CurrentSnapshot.GetText().IndexOf("first"), 5), "second");
            Document.Buffer.Insert(Document.Buffer.CurrentSnapshot.Length, "int added;\n");
            // The module's text follows the edits at once, before any reparse; its statements
            // change only after the reparse.
            Assert.Equal(Document.Buffer.CurrentSnapshot.GetText(), Parser.Module.Span.GetFullText().ToString());
            // The two edits together must have raised ScopeReparsed exactly once by the time this
            // returns.
            Parser.WaitForReparse();

            Assert.Equal(1, Reparsed);
            var Names = Parser.Module.GetStatements(c => true, true).Select(c => c.GetName()).ToList();
            Assert.Contains("second", Names);
            Assert.Contains("added", Names);
            Assert.DoesNotContain("first", Names);
        }

        /// <summary>A document's buffer given a parser, as opening it does; only the returned reference is kept.</summary>
        private static WeakReference OpenedBuffer(string Name)
        {
            // Set inside the thread; only this weak reference leaves it.
            WeakReference Opened = null;
            // On a thread of its own, so that nothing on this thread's stack still holds the buffer.
            var Thread = new System.Threading.Thread(() =>
            {
                // A unique temporary folder per call, so repeated runs never share a file.
                var Folder = Path.Combine(Path.GetTempPath(), "vsdp-editor-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Folder);
                var File = Path.Combine(Folder, Name);
                System.IO.File.WriteAllText(File, "module closed;\nint x;\n");
                var Buffer = Editor.Container.GetExportedValue<ITextBufferFactoryService>().CreateTextBuffer(System.IO.File.ReadAllText(File), Editor.GetContentType("VSDP"));
                // Registers the text document under ITextDocument as opening a file does; without
                // it GetParser gives no parser, as the last test shows.
                Buffer.Properties.AddProperty(typeof(ITextDocument), new EditorTextDocument(File, Buffer));
                Assert.NotNull(ParseManager.GetParser(Buffer));
                Opened = new WeakReference(Buffer);
            });
            Thread.Start();
            Thread.Join();
            return Opened;
        }

        [Fact]
        public void ParseManager_KeepsNoClosedBufferAlive()
        {
            var Closed = OpenedBuffer("closed.d");
            // Collects up to three times, running finalizers in between, and stops as soon as the
            // buffer is gone.
            for (int i = 0; i < 3 && Closed.IsAlive; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            Assert.False(Closed.IsAlive);
        }

        [Fact]
        public void ParseManager_GivesNoParserForABufferWithoutDocument()
        {
            var Factory = Editor.Container.GetExportedValue<ITextBufferFactoryService>();
            // The buffer has no ITextDocument property, so there is no parser for it.
            Assert.Null(ParseManager.GetParser(Factory.CreateTextBuffer("module none;", Editor.GetContentType("VSDP"))));
        }
    }
}
