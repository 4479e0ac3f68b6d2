/*
 * Supplies smart-tag actions for a text view. Names that do not resolve get import actions, and
 * classes with base-type methods still to implement get implement actions. An option is read on
 * each call: ReparseAlways scans the statements in the requested spans, CursorOnly looks only at
 * the qualified name under the caret, and None yields nothing. Layout, caret and parser-reparse
 * events raise TagsChanged so the editor asks for tags again, and Dispose removes the handlers the
 * constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Calvenex.VSDP.Parser;
using ParserTokenType = Calvenex.VSDP.Parser.TokenType;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Language.Intellisense;
using VSDP.Common;
using PackageUtils;
using Calvenex.VSDP;

namespace Calvenex.VSDP.EditorExtensions
{
    public class SmartTagger : ITagger<ActionTag>, IDisposable
    {
        ITextBuffer Buffer;
        ITextView View;
        bool IsDisposed = false;
        SmartTaggerProvider Provider;
        /// <summary>
        /// Obtained per buffer from ParseManager. Its Module is the parsed tree that every tag
        /// query walks, and its ScopeReparsed event drives full-buffer refreshes.
        /// </summary>
        Parser Parser;
        /// <summary>
        /// The style is read on every event and query, so a changed option takes effect without
        /// recreating the tagger. It defaults to CursorOnly.
        /// </summary>
        VSDPOptions.OptionWrapper<SmartTaggerStyle> ReparseStyle = VSDPOptions.CreateWrapper<SmartTaggerStyle>("SmartTagStyle", SmartTaggerStyle.CursorOnly);

        /// <summary>
        /// Every raise site checks this for null first, because no handler may be attached yet.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// The three event subscriptions made here are undone in Dispose. LoadAllScopes runs before
        /// any tagging so that GetImportActionSet has loaded modules to search for import
        /// candidates.
        /// </summary>
        public SmartTagger(SmartTaggerProvider Provider, ITextBuffer Buffer, ITextView View)
        {
            this.Buffer = Buffer;
            this.View = View;
            this.Provider = Provider;
            Parser = ParseManager.GetParser(Buffer);
            View.LayoutChanged += View_LayoutChanged;
            View.Caret.PositionChanged += Caret_PositionChanged;
            FileScopeManager.LoadAllScopes();
            Parser.ScopeReparsed += this.Parser_ScopeReparsed;
        }

        /// <summary>
        /// In CursorOnly mode the tag depends on where the caret is, so every caret move
        /// invalidates the whole current snapshot. For example, a 1200-character buffer is reported
        /// as the span starting at 0 with length 1200. Other styles ignore caret moves.
        /// </summary>
        void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            if (ReparseStyle.Value== SmartTaggerStyle.CursorOnly)
            {
                if (TagsChanged != null && View!= null && View.TextSnapshot != null)
                {
                    TagsChanged(this, new SnapshotSpanEventArgs(new SnapshotSpan(this.View.TextSnapshot, 0, this.View.TextSnapshot.Length)));
                }
            }
        }

        void Parser_ScopeReparsed(IScope obj)
        {
            // A reparse can change which names resolve and which methods are implemented, so the
            // tags of the whole buffer are asked for again.
            if (TagsChanged != null)
            {
                TagsChanged(this, new SnapshotSpanEventArgs(new SnapshotSpan(Buffer.CurrentSnapshot, 0, Buffer.CurrentSnapshot.Length)));
            }
        }

        void View_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // With None, layout changes raise nothing. ReparseAlways and CursorOnly both report the
            // new or reformatted spans.
            if (ReparseStyle.Value== SmartTaggerStyle.None)
            {
                return;
            }
            foreach (SnapshotSpan span in e.NewOrReformattedSpans)
            {
                if (TagsChanged != null)
                {
                    TagsChanged(this, new SnapshotSpanEventArgs(span));
                }
            }
        }

        /// <summary>
        /// A declaration that is not a class counts as complete. For a class, the result is false
        /// as soon as one base type still has a method from ImplementAction.MethodsToImport. A
        /// class with no base types returns true.
        /// </summary>
        bool AreAllMethodsImplemented(TypeDeclarationStatement Type)
        {
            if (Type.DeclarationType != ObjectDeclarationType.Class)
            {
                return true;
            }

            foreach (var item in Type.GetBaseTypes())
            {
                if (ImplementAction.MethodsToImport(item, Type).Any())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one action set per base type that still has methods to import, and each set holds
        /// a single ImplementAction for that base type. It uses the same MethodsToImport test as
        /// AreAllMethodsImplemented, so a false result there gives at least one set here.
        /// </summary>
        private ReadOnlyCollection<SmartTagActionSet> GetImplementTypeActionSet(TypeDeclarationStatement Type)
        {
            List<SmartTagActionSet> ActionsSet = new List<SmartTagActionSet>();

            foreach (var item in Type.GetBaseTypes())
            {
                if (ImplementAction.MethodsToImport(item, Type).Any())
                {
                    var Action = new ImplementAction(Buffer, Type, item);
                    ReadOnlyCollection<ISmartTagAction> ActionsCollection = new List<ISmartTagAction> { Action }.AsReadOnly();
                    ActionsSet.Add(new SmartTagActionSet(ActionsCollection));
                }
            }

            return ActionsSet.AsReadOnly();
        }

        /// <summary>
        /// Names in the basic type set never need an import. Any other name needs one when
        /// evaluating it in the given scope yields null or an UnknownSymbol.
        /// </summary>
        bool RequiresImport(string Name, IScope Scope)
        {
            if (BasicIdentifiers.BasicTypesSet.Contains(Name))
            {
                return false;
            }

            var Ref = Evaluator.EvaluateReference(Name, Scope, null);
            return Ref == null || (Ref is UnknownSymbol);
        }

        /// <summary>
        /// This is a lazy iterator. The statement test maps each statement span onto the requested
        /// span's snapshot before checking containment.
        /// </summary>
        static IEnumerable<IStatement> GetStatements(Module Scope, SnapshotSpan Span)
        {
            var ScopeShadow = Scope;
            // Statements inside the requested span come first, then the statements of child scopes
            // found by a deep search that intersect or lie within it.
            var LS = ScopeShadow.GetStatements(c => Span.Contains(c.Span.ToSnapshot(Span.Snapshot)), true);
            foreach (var item in LS)
            {
                yield return item;
            }
            var SS = ScopeShadow.GetScopes(c => c.Span.Intersects(Span) || Span.Contains(c.Span.ToSnapshot(Span.Snapshot)), ChildSearchStyle.All);
            foreach (var item in SS)
            {
                yield return item.ScopeStatement;
            }
        }

        /// <summary>
        /// Lazily walks the token stream of each statement. A type statement with unimplemented
        /// base-type methods gets an implement tag on its type name. Each identifier that does not
        /// resolve in the statement's scope gets an import tag on that token, but only when at
        /// least one import candidate exists.
        /// </summary>
        IEnumerable<ITagSpan<ActionTag>> GetTagsInSpans(ITextSnapshot Snapshot, NormalizedSnapshotSpanCollection spans)
        {
            // An empty buffer, or one with more than 5000 lines, never gets tags with ReparseAlways.
            // This keeps the full statement scan bounded.
            int InvariantMaxAllowedLinesAmount = 5000;
            if (Snapshot.Length != 0 && Snapshot.LineCount <= InvariantMaxAllowedLinesAmount)
            {
                foreach (var Span in spans)
                {
                    foreach (var Statement in GetStatements(Parser.Module, Span))
                    {
                        // The parser drops what it cannot type, so no scope's statement is None:
                        // every statement is scanned.
                        if (Statement != null && (Statement.Scope == null || Statement.Scope.ScopeStatement.StatementType != StatementType.None))
                        {
                            ////if we should add a refactoring action for this particular code block
                            if (Statement.StatementType == StatementType.Type)
                            {
                                var TypeRef = (TypeDeclarationStatement)Statement;
                                if (AreAllMethodsImplemented(TypeRef) == false)
                                {
                                    ReadOnlyCollection<SmartTagActionSet> ActionSet = GetImplementTypeActionSet(TypeRef);
                                    // The tag span is mapped onto the buffer's current snapshot,
                                    // not onto the Snapshot argument.
                                    yield return new TagSpan<ActionTag>(TypeRef.TypeName.Span.ToSnapshot(this.Buffer.CurrentSnapshot), new ActionTag(ActionSet));
                                }
                            }
                            TokenStreamSegment Tokens = Statement.Tokens;
                            // Resetting Position to 0 makes each scan start at the statement's
                            // first token, whatever reads moved the segment before.
                            Tokens.Position = 0;
                            // Each path through the loop must move the segment forward or leave it
                            // with break; the scan of this statement ends at EndOfFile.
                            while (Tokens.Current().TokenType != ParserTokenType.EndOfFile)
                            {
                                Token Token = Tokens.Current();
                                if (Token.TokenType == ParserTokenType.Identifier)
                                {
                                    // The previous token is found with skipping relative to the
                                    // statement's scope. An identifier right after another
                                    // identifier stops the scan of the whole statement, not just
                                    // this token.
                                    Token PrevToken = Tokens.LookAheadWithSkip(-1, Statement.Scope);
                                    if (PrevToken.TokenTypeOrDefault() == ParserTokenType.Identifier)
                                    {
                                        break;
                                    }
                                    string RefName = Token.Value;
                                    // Keywords are matched after trimming and skipped by advancing
                                    // a single token.
                                    if (BasicIdentifiers.ReservedKeywordsSet.Contains(RefName.Trim()))
                                    {
                                        Tokens.Advance();
                                        continue;
                                    }
                                    // In the identifier branch the loop moves forward only through
                                    // this call. Only RefName, the first token's value, is
                                    // evaluated and tagged.
                                    global::Calvenex.VSDP.Parser.Parser.ReadQualifiedIdentifier(Tokens, Parser.Module, -1);
                                    ISymbol Ref = Evaluator.EvaluateReference(RefName, Statement.Scope, null);
                                    if (Ref == null || (Ref is UnknownSymbol))
                                    {
                                        // Candidates are looked up for the scope at the token's
                                        // start, while evaluation above used Statement.Scope.
                                        ReadOnlyCollection<SmartTagActionSet> ActionSet = GetImportActionSet(RefName, Parser.Module.GetScopeAtPoint(Token.Location.Start));
                                        if (ActionSet.Count > 0)
                                        {
                                            yield return new TagSpan<ActionTag>(Token.Location.ToSnapshot(this.Buffer.CurrentSnapshot), new ActionTag(ActionSet));
                                        }
                                    }
                                }
                                else
                                {
                                    Tokens.Advance();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The spans argument is not used; only the name at the caret matters. The qualified name
        /// is reduced to its real name, then to the part before the first dot, so "Foo.Bar" becomes
        /// "Foo". A null name at either step yields no tags.
        /// </summary>
        IEnumerable<ITagSpan<ActionTag>> GetTagsForCursor(ITextSnapshot Snapshot, NormalizedSnapshotSpanCollection spans)
        {
            int Pos = View.Caret.Position.BufferPosition.Position;
            PackageUtils.ScopeSpan Span;
            string Name = ParseHelper.GetQualifiedName(Parser.Module, Pos, out Span, true);
            if (Name == null)
            {
                yield break;
            }
            Name = ParseHelper.GetRealName(Name);
            if (Name == null)
            {
                yield break;
            }
            if (Name.IndexOf('.') != -1)
            {
                Name = Name.Substring(0, Name.IndexOf('.')).Trim();
            }
            IScope Scope = Parser.Module.GetScopeAtPoint(Pos);
            // Evaluates in the scope at the caret, the same scope passed to GetImportActionSet
            // below.
            ISymbol Ref = Evaluator.EvaluateReference(Name, Parser.Module.GetScopeAtPoint(Pos), null);
            if (Ref == null || (Ref is UnknownSymbol))
            {
                ReadOnlyCollection<SmartTagActionSet> ActionSet = GetImportActionSet(Name, Scope);
                // Unlike the ReparseAlways path, this tag is returned even when no import candidates
                // are found, so its action set may be empty.
                yield return new TagSpan<ActionTag>(Span.ToSnapshot(Snapshot), new ActionTag(ActionSet));
            }
            // When the name resolves to a class that still has methods to implement, an implement
            // tag covers the same span as the name.
            if (Ref is TypeDeclarationStatement)
            {
                var Type = (TypeDeclarationStatement)Ref;
                if (AreAllMethodsImplemented(Type) == false)
                {
                    ReadOnlyCollection<SmartTagActionSet> ActionSet = GetImplementTypeActionSet(Type);
                    yield return new TagSpan<ActionTag>(Span.ToSnapshot(Snapshot), new ActionTag(ActionSet));
                }
            }
        }

        /// <summary>
        /// Dispatches on the style as read at this moment. A value other than the three handled
        /// styles throws ArgumentException. Both scanning paths are lazy, so their work happens as
        /// the caller enumerates.
        /// </summary>
        public IEnumerable<ITagSpan<ActionTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            var Snapshot = Buffer.CurrentSnapshot;
            switch (ReparseStyle.Value)
            {
                case SmartTaggerStyle.ReparseAlways: return GetTagsInSpans(Snapshot, spans);
                case SmartTaggerStyle.None: return Enumerable.Empty<ITagSpan<ActionTag>>();
                case SmartTaggerStyle.CursorOnly: return GetTagsForCursor(Snapshot, spans);
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// Deduplicates by root scope name. If any action already in the list has a statement whose
        /// root has the same name, nothing is added, so each root contributes at most one triple.
        /// The cast assumes every entry in the list is an ImportAction.
        /// </summary>
        void AppendImportActions(ITextBuffer Buffer, IStatement Statement, List<ISmartTagAction> Actions)
        {
            if (Actions.Any(c=>((ImportAction)c).Statement.Scope.Root.GetName()== Statement.Scope.Root.GetName()))
            {
                return;
            }
            // Each target adds three actions, one for each modifier: public, private and
            // static.
            Actions.Add(new ImportAction(Buffer, Statement, Modifier.Public));
            Actions.Add(new ImportAction(Buffer, Statement, Modifier.Private));
            Actions.Add(new ImportAction(Buffer, Statement, Modifier.Static));
        }

        /// <summary>
        /// Searches every loaded module for targets named RefName. These are the module itself,
        /// type scopes declared directly in a module, and enum or alias symbols. The type scopes
        /// and symbols must also be visible from ScopeContaining. Every action found goes into one
        /// set; if none is found, an empty collection is returned.
        /// </summary>
        ReadOnlyCollection<SmartTagActionSet> GetImportActionSet(string RefName, IScope ScopeContaining)
        {
            List<ISmartTagAction> Actions = new List<ISmartTagAction>();

            ////special interest scopes are:
            ////all upscope (module scope)
            ////namespace in at least one module.
            ////anything below it.
            foreach (Module Scope in FileScopeManager.GetAllScopes())
            {
                if (Scope.GetName() == RefName)
                {
                    // The non-deep search takes the module's first Module statement; without one,
                    // a module that matches by name adds nothing.
                    var Using = Scope.GetStatements(c => c.StatementType == StatementType.Module, false).FirstOrDefault();
                    if (Using != null)
                    {
                        AppendImportActions(Buffer, Using, Actions);
                    }
                }
                foreach (var Namespace in Scope.GetScopes(c => c.ScopeStatement.StatementType == StatementType.Type, ChildSearchStyle.All))
                {
                    ////we are only interested in namespaces inside this module here
                    ////make sure this scope is scope upscope (module scope);
                    if (Namespace.Parent.GetDeclarationScope() is Module == false)
                    {
                        continue;
                    }
                    if (Namespace.ScopeStatement.GetNestedName() != RefName)
                    {
                        continue;
                    }
                    if (Namespace.ScopeStatement.IsVisibleFromScope(ScopeContaining) == false)
                    {
                        continue;
                    }
                    AppendImportActions(Buffer, Namespace.ScopeStatement, Actions);
                }
                foreach (var item in Scope.Symbols.GetAllSymbols())
                {
                    var Classifier = item as IStatement;
                    if (Classifier == null)
                    {
                        continue;
                    }
                    // Only enum declarations and alias statements pass this filter; every other
                    // symbol, classes included, is skipped.
                    if (!(Classifier is TypeDeclarationStatement && ((TypeDeclarationStatement)Classifier).DeclarationType == ObjectDeclarationType.Enum) && Classifier.StatementType != StatementType.Alias)
                    {
                        continue;
                    }
                    if (Classifier.GetNestedName() != RefName)
                    {
                        continue;
                    }
                    if (Classifier.IsVisibleFromScope(ScopeContaining) == false)
                    {
                        continue;
                    }
                    AppendImportActions(Buffer, Classifier, Actions);
                }
            }

            if (Actions.Count == 0)
            {
                return new List<SmartTagActionSet>().AsReadOnly();
            }

            // All collected actions share a single set, so the returned collection holds exactly
            // one set in this case.
            SmartTagActionSet ActionSet = new SmartTagActionSet(Actions.AsReadOnly());
            return new List<SmartTagActionSet>{ActionSet}.AsReadOnly();
        }

        /// <summary>
        /// A second call returns at once because of IsDisposed. The three handlers are detached
        /// before the references are cleared. Buffer is not cleared.
        /// </summary>
        public void Dispose()
        {
            if (this.IsDisposed)
            {
                return;
            }
            this.View.LayoutChanged -= View_LayoutChanged;
            this.View.Caret.PositionChanged -= Caret_PositionChanged;
            this.Parser.ScopeReparsed -= this.Parser_ScopeReparsed;
            this.View = null;
            this.Parser = null;
            this.Provider = null;
            this.IsDisposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
