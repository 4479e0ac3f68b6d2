using System;
using System.Collections.Generic;
using System.Linq;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// Represents a brace statement, a nested code scope.
    /// </summary>
    [Serializable]
    public class Scope : IScope, ISymbolContainer
    {
        //The object that owns this scope, or null if this is a root scope.
        private IScope _Owner;

        //The statement containing this scope, or null if this is a root scope.
        private IStatement _ScopeStatement;

        //Whether to use a new symbol table or that of its parent.
        private bool _IsBlockScope;

        //Tokens defining the span of the scope.
        private TokenStreamSegment _Tokens;

        //List of child scopes contained in this scope.
        private List<IScope> ChildScopes = new List<IScope>();

        //List of statements contained in this scope.
        private List<IStatement> Statements = new List<IStatement>();

        //SymbolTable of symbols in this scope
        [NonSerialized]
        private SymbolTable _Symbols;

        /// <summary>
        /// Protected ctor used for derived classes to access the raw scope implementation.  Do not use.
        /// </summary>
        protected Scope() { }

        /// <summary>
        /// A block scope gets no table of its own. Its Symbols property forwards to the parent, so
        /// its named statements land in the nearest non-block scope.
        /// </summary>
        public Scope(IStatement ScopeStatement, IScope Owner, TokenStreamSegment Tokens, bool IsBlockScope)
        {
            _Tokens = Tokens;
            _Owner = Owner;
            _ScopeStatement = ScopeStatement;
            _IsBlockScope = IsBlockScope;

            _Symbols = IsBlockScope ? null : new SymbolTable();

            // These handlers keep Symbols in step with Statements. Statements with a null name
            // never enter the table.
            this.StatementAdded += Scope_StatementAdded;
            this.StatementRemoved += Scope_StatementRemoved;
        }

        void Scope_StatementRemoved(IScope sender, IStatement Statement)
        {
            if (Statement.GetName() != null)
                this.Symbols.RemoveSymbol(Statement);
        }

        void Scope_StatementAdded(IScope sender, IStatement Statement)
        {
            if (Statement.GetName() != null)
                this.Symbols.AddSymbol(Statement);
        }

        /// <summary>
        /// Gets a span representing the area in the file this object exists within.
        /// </summary>
        public ScopeSpan Span
        {
            get
            {
                return _Tokens.GetFullSpan();
            }
        }

        /// <summary>
        /// Gets a segment of <see cref="VSDP.Parser.LexerOutput" /> defining the area in file this object exists within.
        /// </summary>
        public TokenStreamSegment Tokens
        {
            get { return _Tokens; }
            // Set internally when a scope's token span is re-bound.
            internal set
            {
                _Tokens = value;
            }
        }

        /// <summary>
        /// Gets whether the scope is simply an indentation in block, such as an if statement, or is a mini-source file.
        /// </summary>
        public bool IsBlockScope
        {
            get
            {
                return _IsBlockScope;
            }
        }

        /// <summary>
        /// Gets the owner statement of this scope of NULL if the scope is a root scope.
        /// </summary>
        public IStatement ScopeStatement
        {
            get
            {
                return _ScopeStatement;
            }
        }

        /// <summary>
        /// Gets a SymbolTable containing all the symbols in this scope, if any.
        /// </summary>
        public SymbolTable Symbols
        {
            get
            {
                // For a block scope this walks up Parent until it reaches a non-block scope. A
                // block scope with no parent would throw here.
                if (!IsBlockScope)
                    return _Symbols;
                return Parent.Symbols;
            }
        }

        #region IScope Members
        /// <summary>
        /// Gets the parent scope of this scope.  The only root scope in a valid V# program is the implicit file scope which has a parent of null.
        /// </summary>
        public IScope Parent
        {
            get
            {
                return _Owner;
            }
        }

        /// <summary>
        /// Gets the root scope, the file level scope, for this scope.
        /// </summary>
        public Module Root
        {
            get
            {
                // Assumes only a Module has no parent; the cast throws for any other parentless
                // scope.
                if (Parent == null)
                    return (Module)this;
                return Parent.Root;
            }
        }

        /// <summary>
        /// Appends a statement to this scope for later evaluation.
        /// </summary>
        /// <param name="Statement">The statement to append.</param>
        public void AppendStatement(IStatement Statement)
        {
            // Locks the root module, as the searches do, so no search of the file sees the list
            // change. The handlers run inside the lock, so a subscriber that blocks holds up other
            // writers to this file.
            lock (Root)
            {
                Statements.Add(Statement);
                if (this.StatementAdded != null)
                    this.StatementAdded(this, Statement);
            }
        }

        /// <summary>
        /// Removes the specified statement from the scope, if it is there.
        /// </summary>
        /// <param name="Statement">The statement to remove from the scope.</param>
        /// <returns>A value indicating whether the given statement was found and removed.</returns>
        public bool RemoveStatement(IStatement Statement)
        {
            lock (Root)
            {
                bool result = Statements.Remove(Statement);
                if (!result)
                    return false;
                if (this.StatementRemoved != null)
                    this.StatementRemoved(this, Statement);
                return true;
            }
        }

        /// <summary>
        /// Append a scope to the child scopes of this scope.
        /// </summary>
        /// <param name="Scope">The scope to add.</param>
        public void AppendScope(IScope Scope)
        {
            lock (Root)
            {
                ChildScopes.Add(Scope);
                if (this.ScopeAdded != null)
                    this.ScopeAdded(this, Scope);
            }
        }

        /// <summary>
        /// Removes the specified child scope from the scope, if it is there.
        /// </summary>
        /// <param name="Scope">The child scope to remove.</param>
        /// <returns>A value indicating if the given child scope was found and removed.</returns>
        public bool RemoveScope(IScope Scope)
        {
            lock (Root)
            {
                bool result = ChildScopes.Remove(Scope);
                if (!result)
                    return false;
                if (this.ScopeRemoved != null)
                    this.ScopeRemoved(this, Scope);
                return true;
            }
        }

        /// <summary>
        /// Gets a set of immediate child scopes that match the given condition.
        /// </summary>
        /// <param name="Condition">The condition to test inherited scopes with.</param>
        /// <param name="IncludeChildren">When a scope is found, whether to look through its child scopes recursively.</param>
        /// <returns>An IEnumerable representing all the child scopes matching the given condition.</returns>
        public IEnumerable<IScope> GetScopes(Func<IScope, bool> Condition, ChildSearchStyle IncludeChildren)
        {
            List<IScope> Result = new List<IScope>();
            GetScopesInternal(Condition, Result, IncludeChildren);

            return Result;
        }

        /// <summary>
        /// ChildSearchStyle.Satisfied descends only into children that match, while All descends
        /// into every child. Any other value stops at immediate children.
        /// </summary>
        private void GetScopesInternal(Func<IScope, bool> Condition, List<IScope> AppendTo, ChildSearchStyle IncludeChildren)
        {
            for (int i = 0; i < ChildScopes.Count; i++)
            {
                IScope child = ChildScopes[i];
                if (Condition(child))
                {
                    AppendTo.Add(child);
                    if (IncludeChildren == ChildSearchStyle.All || IncludeChildren == ChildSearchStyle.Satisfied)
                    {
                        AppendTo.AddRange(child.GetScopes(Condition, IncludeChildren));
                    }
                }
                else if (IncludeChildren == ChildSearchStyle.All)
                {
                    AppendTo.AddRange(child.GetScopes(Condition, IncludeChildren));
                }
            }
        }

        private void GetStatementsInternal(Func<IStatement, bool> Condition, List<IStatement> AppendTo, bool IncludeChildren)
        {
            // The owning statement is listed before the body statements, so a recursive search
            // returns each owner ahead of its contents.
            if (ScopeStatement != null)
                if (Condition(ScopeStatement))
                    AppendTo.Add(ScopeStatement);

            for (int i = 0; i < Statements.Count; i++)
            {
                if (Condition(Statements[i]))
                {
                    AppendTo.Add(Statements[i]);
                }
            }
            if (IncludeChildren)
            {
                foreach (IScope scope in ChildScopes)
                {
                    AppendTo.AddRange(scope.GetStatements(Condition, IncludeChildren));
                }
            }
        }

        /// <summary>
        /// Gets a set of immediate statements that match the given condition.
        /// </summary>
        /// <param name="Condition">The condition to test these statements with.</param>
        /// <returns>An IEnumerable representing all the statements matching the given condition.</returns>
        public IEnumerable<IStatement> GetStatements(Func<IStatement, bool> Condition, bool IncludeChildren)
        {
            // Locks the root module, so concurrent readers and writers of any scope in one file
            // are serialized.
            lock (Root)
            {
                List<IStatement> Result = new List<IStatement>();
                GetStatementsInternal(Condition, Result, IncludeChildren);

                return Result;
            }
        }

        /// <summary>
        /// Gets the statement immediately containing the given point, or null if there is none.
        /// </summary>
        /// <param name="Point">The zero-indexed point in the file to evaluate.</param>
        /// <returns>An IStatement object representing the statement containing the given point.</returns>
        public IStatement GetStatementAtPoint(int Point)
        {
            lock (Root)
            {
                // Checks run in order: the full span first, then the owning statement, then this
                // scope's statements, then children depth-first. The first hit wins.
                if (!this.GetFullSpan().Contains(Point))
                    return null;
                if (ScopeStatement != null && ScopeStatement.Span.Contains(Point))
                    return ScopeStatement;

                foreach (IStatement stat in Statements)
                {
                    if (stat.Span.Contains(Point))
                        return stat;
                }
                foreach (IScope scope in ChildScopes)
                {
                    IStatement stat = scope.GetStatementAtPoint(Point);
                    if (stat != null)
                        return stat;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the most precisely matching scope that has the given point within its span.  E.g. In a call to root.Scope.GetScopeAtPoint, if
        /// Point is within the confines of a function inside an inner class it MAY return that inner class.
        /// </summary>
        /// <param name="Point">The point to test this scope and its children for.</param>
        /// <param name="IsPointSpecial">Returns whether the matching scope to be returned contains the point in a spot that is not simply an index in its span.</param>
        /// <returns>The best matching scope, or null if no scopes match.</returns>
        public IScope GetScopeAtPoint(int Point, out bool IsPointSpecial)
        {
            lock (Root)
            {
                IsPointSpecial = false;
                ScopeSpan fullSpan = this.GetFullSpan();
                if (!fullSpan.Contains(Point))
                    return null;
                //Break if point is at the opening brace or closing brace
                if (this.Span.Start == Point || this.Span.End == Point || fullSpan.Start == Point || fullSpan.End == Point)
                {
                    IsPointSpecial = true;
                    return this;
                }
                //By here it is inside the scope, but is not actually ON either brace.
                IScope result = this;
                foreach (IScope child in ChildScopes)
                {
                    IScope match = child.GetScopeAtPoint(Point, out IsPointSpecial);
                    if (match != null)
                    {
                        // A special match in a child ends the search at once. Otherwise the child
                        // with the shortest Span wins, and ties keep the earlier one.
                        if (IsPointSpecial)
                            return match;

                        if (match.Span.Length < result.Span.Length)
                            result = match;
                    }
                }

                // IsPointSpecial reflects the last child searched, which may not be the scope
                // returned.
                return result;
            }
        }
        #endregion

        #region ISymbolContainer Members
        /// <summary>
        /// Gets all child scopes within this scope, regardless of If they were derived from another scope.
        /// </summary>
        /// <returns>An IEnumerable of IScope objects representing child scopes.</returns>
        public IEnumerable<IScope> GetChildScopes()
        {
            return ChildScopes;
        }

        /// <summary>
        /// Gets all statements within this scope, regardless of If they were derived from another scope.
        /// </summary>
        /// <returns>An IEnumerable of IScope objects representing statements.</returns>
        public IEnumerable<IStatement> GetStatements()
        {
            return Statements;
        }

        #endregion

        public override string ToString()
        {
            return GetType().Name + " - Children: " + ChildScopes.Count + " - Statements: " + Statements.Count;
        }

        /// <summary>
        /// Gets the first parent scope that matches the condition, or null if no parent scope matches.
        /// </summary>
        /// <param name="Condition">The condition that the parent scope must pass.</param>
        /// <returns>An IScope object representing the first parent scope that matches, null if none match.</returns>
        public IScope FirstParent(Func<IScope, bool> Condition)
        {
            // The search starts with this scope itself, not its parent.
            IScope current = this;
            while (current != null)
            {
                if (Condition(current))
                    return current;
                current = current.Parent;
            }
            return null;
        }

        /// <summary>
        /// [Internal] Attempts a recursive symbol declaration.
        /// </summary>
        internal void GenerateSymbolTable()
        {
            // A non-block scope rebuilds its own table from scratch. A block scope re-binds to its
            // parent's table and adds into it without clearing.
            if (_Symbols == null && !IsBlockScope)
                _Symbols = new SymbolTable();
            else if (!IsBlockScope)
                _Symbols.Clear();
            else if (IsBlockScope)
                _Symbols = Parent.Symbols;


            foreach (IStatement stat in Statements)
            {
                if (stat.GetName() != null)
                    this.Symbols.AddSymbol(stat);
            }

            // A named declaration scope is a symbol of its parent, as when it was pushed.
            foreach (IScope child in ChildScopes)
            {
                if (child.IsDeclarationScope() && !string.IsNullOrWhiteSpace(child.GetName()))
                    this.Symbols.AddSymbol(child.ScopeStatement);
            }
        }

        /// <summary>
        /// Triggered when a child scope is added to this scope.
        /// </summary>
        [field: NonSerialized]
        public event ScopeChildHandledDelegate ScopeAdded;
        /// <summary>
        /// Triggered when a child scope is removed from this scope.
        /// </summary>
        [field: NonSerialized]
        public event ScopeChildHandledDelegate ScopeRemoved;
        /// <summary>
        /// Triggered when a statement is added to this scope.
        /// </summary>
        [field: NonSerialized]
        public event ScopeStatementHandledDelegate StatementAdded;
        /// <summary>
        /// Triggered when a statement is removed from this scope.
        /// </summary>
        [field: NonSerialized]
        public event ScopeStatementHandledDelegate StatementRemoved;
    }
}
