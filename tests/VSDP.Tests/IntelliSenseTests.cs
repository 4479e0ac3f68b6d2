/*
 * Tests quick info and signature help through the editor's IQuickInfoBroker and
 * ISignatureHelpBroker on one fixed module, Source. Source has two add overloads (one with Params
 * documentation), a documented Counter member, a call to the library's writeln and a while loop.
 * The Hover and SignatureHelp helpers find positions by offsets in Source, which match the buffer
 * until a test edits it. The tests check the text shown and the span it applies to, the overloads
 * with their parameter documentation and loci, and how the current parameter follows the caret,
 * nested calls and dismissal.
 */
using System;
using System.IO;
using System.Linq;
using Calvenex.VSDP.EditorExtensions;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using VSDP.Common;
using VsHost;
using Xunit;

namespace VSDP.Tests
{
    /// <summary>
    /// Quick info and signature help of 004, run through the stand-in editor's brokers as the
    /// editor runs them: the mouse hovering over a word, the caret inside a call.
    /// </summary>
    [Collection(HostCollection.Name)]
    public class IntelliSenseTests
    {
        private static readonly EditorHost Editor = TestEditor.Editor;

        /// <summary>
        /// Open loads exactly this text, so Source.IndexOf offsets are buffer positions; in the
        /// verbatim string, "" is one quote character.
        /// </summary>
        private const string Source = @"module calls;
import std.stdio;

/**
 * Adds two numbers.
 * Params:
 *   a = the first number
 *   b = the second number
 */
int add(int a, int b)
{
    return a + b;
}

/// Adds three numbers.
int add(int a, int b, int c)
{
    return a + b + c;
}

class Counter
{
    /// Steps the count by the given amount.
    void step(int by) { }
}

void main()
{
    int x = add(1, 2);
    Counter counter = new Counter();
    counter.step(4);
    writeln(""sum "", x);
    while (x > 9) x--;
}
";

        private static EditorDocument Open()
        {
            return TestEditor.Open("calls.d", Source);
        }

        /// <summary>Hovers over the text at Before + Offset; the quick info session then showing, or null.</summary>
        private static IQuickInfoSession Hover(EditorDocument Document, string Before, int Offset = 0)
        {
            var Broker = Editor.Container.GetExportedValue<IQuickInfoBroker>();
            // Dismissing earlier sessions first lets SingleOrDefault see only the session this
            // hover opens, or null when it opens none.
            Broker.GetSessions(Document.View).ToList().ForEach(s => s.Dismiss());
            Document.View.HoverAt(Source.IndexOf(Before) + Offset);
            return Broker.GetSessions(Document.View).SingleOrDefault();
        }

        /// <summary>Puts the caret just after Before and triggers signature help there.</summary>
        private static ISignatureHelpSession SignatureHelp(EditorDocument Document, string Before)
        {
            // With the caret just after Before, "add(1, " puts it on the second argument.
            Document.View.Caret.MoveTo(new SnapshotPoint(Document.Buffer.CurrentSnapshot, Source.IndexOf(Before) + Before.Length));
            return Editor.Container.GetExportedValue<ISignatureHelpBroker>().TriggerSignatureHelp(Document.View);
        }

        [Fact]
        public void QuickInfo_OnHover_ShowsTheDeclarationAndDocumentationOfTheWord()
        {
            var Document = Open();
            // The content must hold exactly one item, a string.
            Func<IQuickInfoSession, string> Shown = s => (string)s.QuickInfoContent.Single();

            // "dd(1, 2)" starts one character into add in the call, yet the span applies to the
            // whole word.
            var Function = Hover(Document, "dd(1, 2)");
            Assert.StartsWith("public function add(int a, int b", Shown(Function));
            Assert.Equal("add", Function.ApplicableToSpan.GetText(Document.Buffer.CurrentSnapshot));

            var Member = Hover(Document, "step(4)");
            Assert.StartsWith("public function step(int by) as void", Shown(Member));
            Assert.Contains("Steps the count by the given amount.", Shown(Member));

            var Library = Hover(Document, "writeln(");
            Assert.StartsWith("public function writeln<T...>(T args) as void", Shown(Library));
            // writeln comes from std.stdio, so the shown text names that file with the platform's
            // path separator.
            Assert.Contains("std" + Path.DirectorySeparatorChar + "stdio.d", Shown(Library));

            // Hovering over "(" shows nothing.
            Assert.Null(Hover(Document, "(1, 2)"));
        }

        [Fact]
        public void QuickInfo_UseQuickInfoOff_ShowsNothing()
        {
            var Document = Open();
            Assert.NotNull(Hover(Document, "add(1, 2)"));
            var Options = new VSDPOptions();
            // The fresh instance's setting changes what the hover shows, so the value is shared
            // beyond the instance. The finally block restores it so later tests in the collection
            // still get quick info.
            Options.UseQuickInfo = false;
            try
            {
                Assert.Null(Hover(Document, "add(1, 2)"));
            }
            finally
            {
                Options.UseQuickInfo = true;
            }
            Assert.NotNull(Hover(Document, "add(1, 2)"));
        }

        [Fact]
        public void SignatureHelp_InACall_GivesEveryOverloadWithItsParameters()
        {
            var Document = Open();

            var Session = SignatureHelp(Document, "add(1, ");

            // Every overload appears, in declaration order, whatever the number of arguments
            // typed.
            Assert.Equal(new[] { "public function add(int a, int b) as int", "public function add(int a, int b, int c) as int" }, Session.Signatures.Select(s => s.Content));
            var Signature = Session.SelectedSignature;
            // The selected signature is the two-parameter overload, whose documentation comment
            // has the Params section.
            Assert.Contains("Adds two numbers.", Signature.Documentation);
            Assert.Equal(new[] { "the first number", "the second number" }, Signature.Parameters.Select(p => p.Documentation));
            // Each Locus is a start and length within Content, so it cuts out the parameter's
            // declaration text.
            Assert.Equal(new[] { "int a", "int b" }, Signature.Parameters.Select(p => Signature.Content.Substring(p.Locus.Start, p.Locus.Length)));
            // The span covers the parenthesised argument list of the call.
            Assert.Equal("(1, 2)", Signature.ApplicableToSpan.GetText(Document.Buffer.CurrentSnapshot));

            // The caret sits right after "(", so the current parameter is the first.
            Assert.Equal("by", SignatureHelp(Document, "counter.step(").SelectedSignature.CurrentParameter.Name);
            // writeln's variadic "T args" counts as a single parameter.
            Assert.Equal("args", SignatureHelp(Document, "writeln(").SelectedSignature.Parameters.Single().Name);
        }

        [Fact]
        public void SignatureHelp_CurrentParameterFollowsTheCaretAcrossCommas()
        {
            var Document = Open();
            var Session = SignatureHelp(Document, "add(1, ");
            var Signature = Session.SelectedSignature;
            int Changed = 0;
            Signature.CurrentParameterChanged += (s, e) => Changed++;
            Assert.Equal("b", Signature.CurrentParameter.Name);

            // "add(" is 4 characters, so the caret moves to the first argument; this should raise
            // CurrentParameterChanged exactly once.
            Document.View.Caret.MoveTo(new SnapshotPoint(Document.Buffer.CurrentSnapshot, Source.IndexOf("add(1, ") + 4));
            Assert.Equal("a", Signature.CurrentParameter.Name);
            Assert.Equal(1, Changed);

            // Commas of a nested call are not the outer call's.
            Document.Buffer.Insert(Source.IndexOf("add(1, ") + 4, "add(7, 8) + ");
            Assert.Equal("a", Signature.CurrentParameter.Name);

            // A dismissed session's signature no longer follows the caret.
            Session.Dismiss();
            // After the insert, Source offsets no longer match, so the buffer text is read again.
            var Text = Document.Buffer.CurrentSnapshot.GetText();
            // Three characters into "1, 2)" is the "2" of the second argument, which would be b if
            // the signature still followed the caret.
            Document.View.Caret.MoveTo(new SnapshotPoint(Document.Buffer.CurrentSnapshot, Text.IndexOf("1, 2)") + 3));
            Assert.Equal("a", Signature.CurrentParameter.Name);
            Assert.Equal(1, Changed);
        }

        [Fact]
        public void SignatureHelp_AfterAKeywordsBracket_GivesNoSession()
        {
            // A "(" after the keyword while opens no call, so the broker returns no session.
            Assert.Null(SignatureHelp(Open(), "while ("));
        }
    }
}
