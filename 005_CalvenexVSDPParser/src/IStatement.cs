/*
 * Defines what a parsed statement exposes: a name, a symbol-container parent, documentation,
 * references, its enclosing scope, span, tokens and modifiers.
 */
using System;
using System.Collections.Generic;
using PackageUtils;
using VSDP.Common;

namespace Calvenex.VSDP.Parser
{
	public interface IReferences
	{
		IEnumerable<Reference> GetReferences();
	}

	public interface IDocumented
	{
		bool HasDocumentation { get; }
		Documentation Documentation { get; }
	}

	public interface ISymbol
	{
		string GetName();
		ISymbolContainer Parent { get; }
	}

	public interface ISymbolContainer
	{
		SymbolTable Symbols { get; }
	}

	public interface IStatement : IDocumented, IReferences, ISymbol
	{
		StatementType StatementType { get; }
		IScope Scope { get; } // The scope which encases the statement.

		/// <summary>
		/// Modifier is a flags enum; IsVisibleFromScope treats a statement carrying none of
		/// Private, Protected or Package as visible everywhere.
		/// </summary>
		Modifier Modifiers { get; }
		ScopeSpan Span { get; }

		string DocumentationText { get; }
		StatementAttribute[] Attributes { get; }
		TokenStreamSegment Tokens { get; }

		void AddReference(Reference Reference);
	}
}
