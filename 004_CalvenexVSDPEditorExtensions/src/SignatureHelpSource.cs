/*
 * Provides signature help for VSDP calls. From the trigger point it finds the '(' before it and
 * the ')' or '}' after it, then rescans the current text. It resolves the name in front of the
 * bracket within the scope at that point and offers each same-named method as a Signature, with a
 * span for each parameter. If the name is a type, the methods named "this" are offered instead.
 * OldModuleLength is the module's length at the last reparse; its difference from the current text
 * length is used to shift positions back into the parsed module.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

using PackageUtils;
using Calvenex.VSDP.Parser;
using Microsoft.VisualStudio.Text.Editor;
using System.Collections.ObjectModel;

#endregion

namespace Calvenex.VSDP.EditorExtensions
{
    public class SignatureHelpSource : ISignatureHelpSource
    {
        private bool IsDisposed = false;

        private ITextBuffer Buffer;

        private Calvenex.VSDP.Parser.Module Module;

        private Parser Parser;

        /// <summary>
        /// Updated on each reparse, so Diff measures only the edits made since then.
        /// </summary>
        private int OldModuleLength;

        public SignatureHelpSource(ITextBuffer Buffer)
        {
            this.Buffer = Buffer;

            Parser = ParseManager.GetParser(Buffer);

            Module = Parser.Module;

            OldModuleLength = Module.Span.Length;

            Parser.ScopeReparsed += Parser_ScopeReparsed;
        }

        private void Parser_ScopeReparsed(IScope obj)
        {
            OldModuleLength = Module.Span.Length;
        }

        public void AugmentSignatureHelpSession(ISignatureHelpSession session, IList<ISignature> signatures)
        {
            try
            {
                var TextSnaphot = Buffer.CurrentSnapshot;

                var CurPoint = session.GetTriggerPoint(Buffer).GetPoint(TextSnaphot);

                var NewPoint = CurPoint;

                // A trigger point at the very end of the text gives no help.
                if (NewPoint.Position >= NewPoint.Snapshot.Length)
                    return;

                // Scans back to the opening '(' and forward to the first ')' or '}'; if either is
                // missing, nothing is offered.
                while (CurPoint.Position > 0 && CurPoint.GetChar() != '(')
                    CurPoint -= 1;

                while (NewPoint.Position < TextSnaphot.Length && NewPoint.GetChar() != ')' && NewPoint.GetChar() != '}')
                    NewPoint += 1;

                if (CurPoint.Position <= 0 || NewPoint.Position >= TextSnaphot.Length)
                    return;

                // Includes the closing character, so for "f(a, b)" the span covers "(a, b)".
                NewPoint += 1;

                var span = new SnapshotSpan(TextSnaphot, CurPoint.Position, NewPoint - CurPoint);

                AppendSignatures(session, signatures, span);
            }
            catch (Exception E)
            {
                PackageUtils.OutputWindow.Errors.WriteLine("Error in signature help: " + E);
            }
        }

        private void AppendSignatures(ISignatureHelpSession Session, IList<ISignature> Signatures, SnapshotSpan Span)
        {
            var Text = Session.TextView.TextSnapshot.GetText();
            var Point = new SnapshotPoint(Span.Snapshot, Span.Start);

            ScopeSpan ParentSpan;
            int Diff;
            // The '(' position is what gets resolved; the caret matters only for which parameter
            // is current.
            var MethodSet = GetMethodsAtPoint(Text, Point.Position, Session.TextView.Caret.Position.BufferPosition, out ParentSpan, out Diff);

            if (MethodSet == null || MethodSet.Length == 0)
                return;

            foreach (var Method in MethodSet)
            {
                string ParentDescription = DocumentationHelper.GetDescription(Method, false, false, true, new string[] { "Params" });

                string Content = Method.ToString();

                Signature Sig = new Signature(Buffer, Content, ParentDescription, null, Session.TextView);
                // Each signature is detached when the session closes, so it stops following the
                // view.
                Session.Dismissed += (s, e) => Sig.Detach();

                var ParaList = new List<ParameterInfo>();

                // The parameters stand, comma-separated, in the brackets before " as " in Content.
                int Locus = Content.IndexOf("(" + string.Join(", ", Method.GetParameters()) + ") as ") + 1;

                foreach (var Para in Method.GetParameters())
                {
                    var ParaDescription = DocumentationHelper.GetDescription(Para, false, false, false, null);

                    var ParaInfo = new ParameterInfo(ParaDescription, new Span(Locus, Para.ToString().Length), (string)Para.Name, Sig);

                    // Adding 2 skips the ", " between parameters.
                    Locus += Para.ToString().Length + 2;

                    ParaList.Add(ParaInfo);
                }

                Sig.Parameters = new ReadOnlyCollection<IParameter>(ParaList.Cast<IParameter>().ToArray());
                // EdgeInclusive lets the applicable span grow as text is typed at its ends.
                Sig.ApplicableToSpan = Buffer.CurrentSnapshot.CreateTrackingSpan(Span.Span, SpanTrackingMode.EdgeInclusive);
                Sig.UpdateCurrentParam(Session.TextView.Caret.Position.BufferPosition);

                Signatures.Add(Sig);
            }
        }

        private MethodDeclarationStatement[] GetMethodsAtPoint(string Text, int Point, int OriginalPoint, out ScopeSpan Span, out int Diff)
        {
            // Locking the module keeps its scopes and spans from changing while they are read
            // against the rescanned text.
            lock (Module)
            {
                Diff = Text.Length - OldModuleLength;

                Span = null;

                // The current text is rescanned rather than using the parsed tokens, because the
                // buffer may be ahead of the last parse.
                var Tokens = Scanner.Scan(Text, Module.FilePath);

                var TokenStreamSegment = new TokenStreamSegment(Tokens, 0, Tokens.Count);

                int Index = TokenStreamSegment.CalculateClosestTokenIndex(Point, EstimateType.Closest);

                // Only a '(' token qualifies; the index then steps back to the token just before
                // it, the callee name.
                if (TokenStreamSegment[Index].IsSymbolWithValue("("))
                    Index--;
                else
                    return new MethodDeclarationStatement[0];

                // Keywords in front of a bracket, such as "if (", give nothing; "this" and "super"
                // are allowed because they name callable members.
                if (BasicIdentifiers.ReservedKeywordsSet.Contains(TokenStreamSegment[Index].ValueOrDefault())
                    && !new string[] { "this", "super" }.Contains(TokenStreamSegment[Index].ValueOrDefault()))
                    return new MethodDeclarationStatement[0];

                // "!(" is not a call.
                if (TokenStreamSegment[Index].IsSymbolWithValue("!"))
                    return new MethodDeclarationStatement[0];

                // Diff maps the current position into the parsed module. If the text has grown by
                // 12 characters since the reparse, the scope is looked up 12 characters earlier.
                var Scope = Module.GetScopeAtPoint(Point - Diff);

                string Name = ParseHelper.GetQualifiedName(TokenStreamSegment, Index, Scope, out Span, false);

                if (Name == null)
                    return new MethodDeclarationStatement[0];

                var Item = Evaluator.EvaluateQualifiedName(Name, Scope) as IStatement;

                if (Item == null)
                    return new MethodDeclarationStatement[0];

                // A type name is treated as a constructor call, so its first method named "this"
                // stands in for it.
                if (Item.StatementType == StatementType.Type)
                    Item = Item.Scope.GetStatements(c => c.StatementType == StatementType.Method
                        && ((ISymbol)c).GetName() == "this", true).FirstOrDefault();

                var Statements = new List<MethodDeclarationStatement>();

                // Every overload: the methods of that name declared beside it, in the order written;
                // a method with a body owns a scope of its own (its Scope), one without is a statement.
                if (Item != null && Item.StatementType == StatementType.Method)
                {
                    var Owner = Item.Scope.ScopeStatement == Item ? Item.Scope.Parent : Item.Scope;
                    Func<IStatement, bool> IsOverload = c => c != null && c.StatementType == StatementType.Method && c.GetName() == Item.GetName();
                    Statements.AddRange(Owner.GetScopes(c => IsOverload(c.ScopeStatement), ChildSearchStyle.None).Select(c => c.ScopeStatement)
                        .Concat(Owner.GetStatements(IsOverload, false)).Distinct().OrderBy(c => c.Span.Start).Cast<MethodDeclarationStatement>());
                }

                return Statements.ToArray();
            }
        }

        /// <summary>
        /// The first signature is always chosen, which is the earliest-declared overload.
        /// </summary>
        public ISignature GetBestMatch(ISignatureHelpSession session)
        {
            if (session.Signatures.Count > 0)
                return session.Signatures[0];
            else
                return null;
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                GC.SuppressFinalize(this);
            }
        }
    }
}
