/*
 * Declares the contract for a node in a parsed source tree: each scope has a parent, a text span,
 * tokens and a statement it belongs to, and it holds child scopes and statements, announcing
 * additions and removals through events. ParseExtensions walks Parent upward until it reaches
 * null.
 */
using System;
using System.Collections.Generic;
using VSDP.Common;

namespace Calvenex.VSDP.Parser
{
	public enum ChildSearchStyle
	{
		All,
		None,
		Satisfied
	}

	public interface IScope : ISymbolContainer
	{
		event ScopeChildHandledDelegate ScopeAdded;
		event ScopeChildHandledDelegate ScopeRemoved;
		event ScopeStatementHandledDelegate StatementAdded;
		event ScopeStatementHandledDelegate StatementRemoved;

		IScope Parent { get; }
		PackageUtils.ScopeSpan Span { get; }
		TokenStreamSegment Tokens { get; }
		IStatement ScopeStatement { get; }
		bool IsBlockScope { get; }

		void AppendStatement(IStatement Statement);
		void AppendScope(IScope Scope);

		bool RemoveScope(IScope Scope);
		bool RemoveStatement(IStatement Statement);

		IEnumerable<IScope> GetScopes(Func<IScope, bool> Condition, ChildSearchStyle IncludeChildren);
		IEnumerable<IStatement> GetStatements(Func<IStatement, bool> Condition, bool IncludeChildren);

		IStatement GetStatementAtPoint(int Point);
		IScope GetScopeAtPoint(int Point, out bool IsPointSpecial);
		/// <summary>
		/// FileScopeManager.ReparseScope copies this sequence to a list before calling RemoveScope
		/// on each item, so that no removal happens while the sequence is still being enumerated.
		/// </summary>
		IEnumerable<IScope> GetChildScopes();
		IEnumerable<IStatement> GetStatements();

		Module Root { get; }
		IScope FirstParent(Func<IScope, bool> Condition);
	}
}
