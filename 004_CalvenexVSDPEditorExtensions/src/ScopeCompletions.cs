/*
 * Builds, caches and keeps current the IntelliSense completion lists for parser scopes, keyed by
 * the scope object. GetCompletionsForScope fills the cache lazily the first time a scope is asked
 * for. Generating a list also subscribes to that scope's StatementAdded and StatementRemoved
 * events, so later edits change the cached list in place rather than rebuilding it. The root's
 * ScopeRemoved event evicts a removed scope and its nested scopes. Each CompletionPair keeps the
 * source symbol beside its Completion so that removals can find the matching entries.
 */
using System.Collections.Generic;
using Calvenex.VSDP.Parser;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Language.Intellisense;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.PlatformUI;

namespace Calvenex.VSDP.EditorExtensions
{
    internal static class ScopeCompletions
    {
        /// <summary>
        /// Shared by every caller for the life of the process; entries leave only through
        /// Root_ScopeRemoved.
        /// </summary>
        static Dictionary<IScope, IList<CompletionPair>> ScopeCompletionCache = new Dictionary<IScope, IList<CompletionPair>>();

        internal static IList<CompletionPair> GetCompletionsForScope(IScope Scope)
        {
            IList<CompletionPair> comps;

            // On a miss, GenerateCompletionsForScope adds the entry itself, so the indexer that
            // follows finds it.
            if (!ScopeCompletionCache.TryGetValue(Scope,out comps))
            {
                GenerateCompletionsForScope(Scope);

                comps = ScopeCompletionCache[Scope];
            }

            return comps;
        }

        /// <summary>
        /// Adds entries in this order: the scope's own symbols, then the scope statement for
        /// declaration scopes, then method parameters, then template parameters. The list is cached
        /// before the statement event handlers are attached.
        /// </summary>
        static void GenerateCompletionsForScope(IScope Scope)
        {
            //Add cleanup mechanism
            ((Calvenex.VSDP.Parser.Scope)Scope.Root).ScopeRemoved += new ScopeChildHandledDelegate(Root_ScopeRemoved);

            //Create completions
            List<CompletionPair> comps = new List<CompletionPair>();

            foreach(ISymbol s in Scope.Symbols.GetAllSymbols())
            {
                comps.Add(new CompletionPair(GetCompletionForSymbol(s), s));
            }

            //Add the scope statement
            if (Scope.ScopeStatement != null && Scope.IsDeclarationScope())
            {
                comps.Add(new CompletionPair(GetCompletionForSymbol(Scope.ScopeStatement), Scope.ScopeStatement));
            }

            //Parameters
            MethodDeclarationStatement m = Scope.ScopeStatement as MethodDeclarationStatement;
            if (m != null)
            {
                foreach (Parameter p in m.GetParameters())
                {
                    comps.Add(new CompletionPair(GetCompletionForSymbol(p), p));
                }
            }

            //Template Parameters
            ITemplated ct = Scope.ScopeStatement as ITemplated;
            if (ct != null && ct.IsTemplate && ct.TemplateParameters.Parameters.Length > 0)
            {
                foreach (Parameter p in ct.TemplateParameters.Parameters)
                {
                    comps.Add(new CompletionPair(GetCompletionForSymbol(p), p));
                }
            }

            //Cache it
            ScopeCompletionCache.Add(Scope, comps);

            //Start watch for new statements
            Scope.StatementAdded += new ScopeStatementHandledDelegate(Scope_StatementAdded);
            Scope.StatementRemoved += new ScopeStatementHandledDelegate(Scope_StatementRemoved);
        }

        static void Root_ScopeRemoved(IScope sender, IScope Child)
        {
            // Evicts every scope that GetScopes returns with ChildSearchStyle.All, then the
            // removed scope itself.
            foreach (IScope s in Child.GetScopes(c => true, ChildSearchStyle.All))
            {
                ScopeCompletionCache.Remove(s);
            }
            ScopeCompletionCache.Remove(Child);
        }

        static void Scope_StatementRemoved(IScope sender, IStatement Statement)
        {
            // The cast depends on the cached value being the List built in
            // GenerateCompletionsForScope. If the scope had been evicted, this call rebuilds its
            // list first.
            var comps = (List<CompletionPair>)GetCompletionsForScope(sender);

            // Removes every pair whose Statement matches the removed statement, so duplicate
            // entries go as well.
            comps.RemoveAll(c => c.Statement == Statement);
        }

        static void Scope_StatementAdded(IScope sender, IStatement Statement)
        {
            GetCompletionsForScope(sender).Add(new CompletionPair(GetCompletionForSymbol(Statement), Statement));
        }

        static Completion GetCompletionForSymbol(ISymbol Symbol)
        {
            // The display text and the insertion text are both the symbol's name.
            Completion comp = new Completion() { DisplayText = Symbol.GetName(), InsertionText = Symbol.GetName(), Description = DocumentationHelper.GetDescription(Symbol, true, true, true) };

            //Set the icon
            IStatement statement = Symbol as IStatement;
            // Statements get an icon chosen by ImageManager, UnknownSymbol gets no icon, Package
            // and Module get import icons, and any other symbol keeps a new Completion's default
            // icon.
            if (statement != null)
            {
                comp.IconAutomationText = statement.StatementType.ToString();
                comp.IconSource = ImageManager.GetImageForStatement(statement);
            }
            else if (Symbol is UnknownSymbol)
            {
                comp.IconSource = null;
                comp.IconAutomationText = "Unknown Symbol";
            }
            else if (Symbol is Package)
            {
                comp.IconSource = ImageManager.GetImage(ImageNames.FolderImport);
                comp.IconAutomationText = "Package";
            }
            else if (Symbol is Module)
            {
                comp.IconSource = ImageManager.GetImage(ImageNames.SourceImport);
                comp.IconAutomationText = "Module";
            }

            return comp;
        }
    }
}
