using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VSDP.Common;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
	/// <summary>
	/// Extension helpers over scopes, statements and tokens; most of them walk the parent chain of
	/// a scope until it ends in null.
	/// </summary>
	public static class ParseExtensions
	{
		/// <summary>
		/// Checks whether or not a scope's parent is another scope.
		/// </summary>
		/// <param name="Scope">Scope whose parent to check.</param>
		/// <param name="Parent">Parent to check</param>
		/// <returns>Whether the given IScope object is the parent of this scope.</returns>
		public static bool IsChildOfScope(this IScope Scope, IScope Parent)
		{
			// Check every parent scope along the way
			for (IScope CurrentScope = Scope; CurrentScope != null; CurrentScope = CurrentScope.Parent)
			{
				// Identity, not equality, decides the match, and the scope itself counts, so a
				// scope is reported as a child of itself.
				if (object.ReferenceEquals(CurrentScope, Parent))
					return true;
				else
					continue;
			}

			return false;
		}

		/// <summary>
		/// A null token or a token that is not a symbol never matches, so callers can pass a peeked
		/// token without checking it first.
		/// </summary>
		public static bool IsSymbolWithValue(this Token Token, string Value)
		{
			if (Token == null || Token.TokenType != TokenType.Symbol)
				return false;

			return Token.Value == Value;
		}

		/// <summary>
		/// Null-tolerant accessor, so a missing token yields null instead of throwing.
		/// </summary>
		public static string ValueOrDefault(this Token Token)
		{
			return Token == null ? null : Token.Value;
		}

		/// <summary>
		/// A missing token reads as TokenType.None, which keeps switches on the type free of null
		/// checks.
		/// </summary>
		public static TokenType TokenTypeOrDefault(this Token Token)
		{
			return Token == null ? TokenType.None : Token.TokenType;
		}

		public static ScopeSpan LocationOrNull(this Token Token)
		{
			return Token == null ? null : Token.Location;
		}

		/// <summary>
		/// Splits a string based on given delimiters, not splitting inside of open braces - i.e. ()'s.
		/// </summary>
		/// <param name="Text">Text to split.</param>
		/// <param name="Separators">Separators to use as delimiters for splitting.</param>
		/// <returns>String array with the result of the split operation.</returns>
		public static IEnumerable<string> SplitParsed(this string Text, params char[] Separators)
		{
			// An empty separator list would never split, so it is rejected up front instead of
			// returning the whole text.
			if (Separators == null || Separators.Length == 0)
				throw new ArgumentException("Separators was null or empty.");

			int Start = 0;
			for (int i = 0; i < Text.Length; i++)
			{
				char Char = Text[i];
				// Separators inside a bracket pair are never reached, because the index jumps past
				// the matching brace. For example "a(b,c),d" split on ',' yields "a(b,c)" and "d".
				if (ParseHelper.ArrayContains(Separators, Char))
				{
					string ToYield = Text.Substring(Start, i - Start);
					Start = i + 1;

					yield return ToYield;
				}

				else if (Char == '[' || Char == '(' || Char == '{')
				{
					// Get the brace this belongs to
					int Index = ParseHelper.GetMatchingBrace(Text, i);
					// An unmatched opening brace leaves the index where it is, so the rest of the
					// text is still split normally.
					if (Index != -1)
						i = Index;
				}
			}

			// The trailing piece is always yielded, so empty text yields one empty string and a
			// trailing separator yields an empty last piece.
			yield return Text.Substring(Start);
		}
		/// <summary>
		/// Returns the nearest parent IScope marked as a scope denoted to declare variables.
		/// </summary>
		/// <returns>The nearest declaration scope, or null if there is none.</returns>
		public static IScope GetDeclarationScope(this IScope Scope)
		{
			// Find the nearest declaration scope
			for (IScope CurrentScope = Scope; CurrentScope != null; CurrentScope = CurrentScope.Parent)
				if (CurrentScope.IsDeclarationScope())
					return CurrentScope;

			// Reached only when no scope up to the root passes IsDeclarationScope.
			return null;
		}

		/// <summary>
		/// Checks whether the given DSymbol is visible from an IScope.
		/// </summary>
		/// <param name="Scope">Current scope in consideration whose visibility rules apply.</param>
		/// <returns>Whether or not the symbol is visible accounting for modifiers, scopes, and context.</returns>
		public static bool IsVisibleFromScope(this IStatement Statement, IScope Scope)
		{
			// A null statement or scope is treated as not visible rather than throwing.
			if (Statement == null || Scope == null)
				return false;

			/*
			 * Go off the first modifier assigned.
			 * 
			 * public - inherit from current scope, go to towards the root to see if it's defined
			 * private - only accessible from the defined scope and its children.
			 * protected - only accessible by the direct defined class or classes derived from it.
			 * package - only accessible by the current package.
			 */

			Modifier modifiers = Statement.Modifiers;
			// With no access modifier the declaration counts as public. Only the first matching
			// branch below applies, in the order private, protected, package.
			if (modifiers.ContainsFlag(Modifier.Public) || (modifiers & (Modifier.Private | Modifier.Protected | Modifier.Package)) == 0)
				return true;

			// This is computed once and shared by the private and protected checks.
			TypeDeclarationStatement TypeOwning = Statement.Scope.GetTypeOwning();
			if (modifiers.ContainsFlag(Modifier.Private))
			{
				// A private declaration outside any type is visible anywhere in the same module;
				// inside a type it is visible only within that type's scope.
				if (TypeOwning == null)
					return Statement.Scope.Root == Scope.Root;
				else
					return Scope.IsChildOfScope(TypeOwning.Scope);
			}

			// Protected access also holds for a scope inside the owning type, or for a type whose
			// root type lists the owner's root type among its direct bases.
			if (modifiers.ContainsFlag(Modifier.Protected))
			{
				// If the statement doesn't exist within a type, it's global and protected, mark as true
				if (TypeOwning == null)
					return true;

				// Scope is inside of the type that owns the statement somewhere, therefore it's marked as true
				if (Scope.IsChildOfScope(TypeOwning.Scope))
					return true;

				// Get the root class declaration
				TypeDeclarationStatement RootClass = TypeOwning.GetRootType();

				// Get the scope's specific object
				TypeDeclarationStatement ScopeType = Scope.GetTypeOwning();

				// Get that specific object's root declaration
				TypeDeclarationStatement ScopeRootClass = ScopeType.GetRootType();

				// Check if its base classes contain the top declaration
				return GetBaseTypes(ScopeRootClass).Contains(RootClass);
			}

			// Package access compares module names with the last dotted segment removed,
			// case-insensitively. For example "a.b.c" and "a.b.d" both reduce to "a.b" and match.
			if (modifiers.ContainsFlag(Modifier.Package))
			{
				Module CurrentModule = Scope.Root;
				Module OtherModule = Statement.Scope.Root;

				string CurrentModuleName = CurrentModule.GetName();
				string OtherModuleName = OtherModule.GetName();

				// Remove file name segment
				if (CurrentModuleName.Contains('.'))
					CurrentModuleName = CurrentModuleName.Substring(0, CurrentModuleName.LastIndexOf('.'));

				// Remove file name segment
				if (OtherModuleName.Contains('.'))
					OtherModuleName = OtherModuleName.Substring(0, OtherModuleName.LastIndexOf('.'));

				return CurrentModuleName.Equals(OtherModuleName, StringComparison.InvariantCultureIgnoreCase);
			}

			// Reached only if a flag combination gets past all of the checks above.
			throw new ArgumentException("Unknown accessor in modifiers " + modifiers.ToReadableLowercaseString() + ".");
		}

		/// <summary>
		/// Orders statements by name, with a null name sorting before any non-null name.
		/// </summary>
		private class StatementComparer : IComparer<IStatement>
		{
			public int Compare(IStatement x, IStatement y)
			{
				string nameX = x.GetName();
				string nameY = y.GetName();

				if (nameX == null && nameY != null)
					return -1;
				if (nameY == null && nameX != null)
					return 1;
				if (nameX == nameY && nameY == null)
					return 0;

				// Both names are non-null here, because every case with a null has already
				// returned.
				return nameX.CompareTo(nameY);
			}
		}

		// Cache for all checked scopes for an expression to prevent infinite loops from recursive expressions.
		private static ThreadLocal<HashSet<IScope>> CheckedScopes = new ThreadLocal<HashSet<IScope>>(() => new HashSet<IScope>());

		/// <summary>
		/// List of all acceptable types to be counted as Declaration scopes.
		/// </summary>
		private static HashSet<StatementType> DeclarationStatementTypes = new HashSet<StatementType>()
		{
			StatementType.Method,
			StatementType.Type,
			StatementType.Module
		};

		/// <summary>
		/// Determines whether or not the given scope is a declaration scope where variables can be declared.
		/// For example, a module, a named struct, a class and a method are declaration scopes.
		/// </summary>
		/// <param name="Scope">Scope to check whether or not is a declaration scope.</param>
		/// <returns>Whether or not the scope is a declaration scope.</returns>
		public static bool IsDeclarationScope(this IScope Scope)
		{
			// A Module passes before its statement is read, so a module with no scope statement
			// does not fail here.
			IStatement ScopeStatement = Scope.ScopeStatement;

			// Ensure it's of valid type
			if (Scope is Module)
				return true; // Modules always allow for declarations, obviously.
			// Only methods, types and modules can qualify; any other statement type, such as an if
			// block, never does.
			if (!DeclarationStatementTypes.Contains(ScopeStatement.StatementType))
				return false;

			if (ScopeStatement.StatementType == StatementType.Type)
			{
				TypeDeclarationStatement Statement = (TypeDeclarationStatement)ScopeStatement;

				if (Statement.DeclarationType == ObjectDeclarationType.Union)
					return false; // Unions do not have the allowance of declaring variables.

				if (Statement.DeclarationType == ObjectDeclarationType.Struct)
				{
					// Unnamed structs cannot, and therefore this also covers the possibility of null.
					if (Statement.TypeName == null || string.IsNullOrWhiteSpace((string)Statement.TypeName))
						return false;
				}
			}

			// Passed all checks, it's a declaration scope.
			return true;
		}

		/// <summary>
		/// Returns the nearest type declaration in which the given scope resides.
		/// </summary>
		/// <param name="Scope">Scope to get the owning type of.</param>
		/// <returns>The nearest enclosing type declaration, or null if there is none.</returns>
		public static TypeDeclarationStatement GetTypeOwning(this IScope Scope)
		{
			// Find parent type
			for (IScope CurrentScope = Scope; CurrentScope != null; CurrentScope = CurrentScope.Parent)
			{
				// The scope itself is checked first, so a type's own scope returns that type.
				IStatement CurrentStatement = CurrentScope.ScopeStatement;
				if (CurrentStatement != null && CurrentStatement.StatementType == StatementType.Type)
					return (TypeDeclarationStatement)CurrentStatement;
			}

			return null;
		}

		/// <summary>
		/// Returns the module name based on the file path and/or statement name.
		/// </summary>
		/// <param name="Scope">Scope to grab module name from.</param>
		/// <returns>The declared module name, or the file name if none is declared.</returns>
		private static string GetModuleName(Module Scope)
		{
			// Use file name
			string Name = System.IO.Path.GetFileNameWithoutExtension(Scope.FilePath).Replace(@"\", ".").Replace(@"/", ".");

			// Use the declared module name, if any
			foreach (ModuleStatement ModuleStatement in Scope.GetStatements(i => i.StatementType == StatementType.Module, false))
			{
				// If there are several module statements, the last one found wins.
				Name = ModuleStatement.Module;
			}

			return Name;
		}

		/// <summary>
		/// Forces a lazy sequence to run all of its side effects and throws the results away.
		/// </summary>
		public static void EatValues<T>(this IEnumerable<T> Values)
		{
			foreach (var Value in Values)
			{ /* No need */ }
		}

		/// <summary>
		/// Returns the name of the given scope based on the Statement associated with it.
		/// </summary>
		/// <param name="Scope">Scope to get name of.</param>
		/// <returns>Name associated with the scope, or null if no statement is associated.</returns>
		public static string GetName(this IScope Scope)
		{
			// Only an exact Module instance falls back to the file-derived name; a subclass of
			// Module does not.
			string Name = Scope.ScopeStatement.GetName();
			if (Name == null && Scope.GetType() == typeof(Module))
				Name = GetModuleName((Module)Scope);

			return Name;
		}

		/// <summary>
		/// Yields only the direct bases that resolve to a type declaration. Self references and
		/// blank names are skipped, and names that do not resolve are dropped without notice.
		/// </summary>
		public static IEnumerable<TypeDeclarationStatement> GetBaseTypes(this TypeDeclarationStatement Type)
		{
			// Get all the direct base types.
			if (Type != null)
			{
				var References = Type.BaseClasses;
				if (References != null)
				{
					foreach (Reference TypeReference in References)
					{
						// If it doesn't exist or is the same type it's not a base type
						string CheckName = (string)Type.TypeName;
						if (CheckName == (string)TypeReference || string.IsNullOrWhiteSpace((string)TypeReference))
							continue;

						// Try to fetch the type
						TypeDeclarationStatement BaseType = Evaluator.EvaluateReference((string)TypeReference, Type.Scope, null) as TypeDeclarationStatement;

						// If it exists, yield it.
						if (BaseType != null)
						{
							yield return BaseType;
						}
					}
				}
			}
		}

		/// <summary>
		/// Retrieves the deepest scope in the given scope tree which contains the given point.
		/// </summary>
		/// <param name="Scope">Scope to search child scopes of.</param>
		/// <param name="Point">Offset point to test.</param>
		/// <returns>Deepest scope at point in the given scope's span.</returns>
		public static IScope GetScopeAtPoint(this IScope Scope, int Point)
		{
			// Discards the special-point flag for callers that only need the scope.
			bool Temp;
			return Scope.GetScopeAtPoint(Point, out Temp);
		}

		/// <summary>
		/// With an empty body span the statement span is used; otherwise the span runs from the
		/// statement start to the scope end.
		/// </summary>
		public static ScopeSpan GetFullSpan(this IScope Scope)
		{
			if (Scope.Span.Length == 0)
				return Scope.ScopeStatement.Span;
			return new UntrackedScopeSpan(Scope.Span.GetFullText(), Scope.ScopeStatement.Span.Start, Scope.Span.End);
		}

		/// <summary>
		/// Returns the name of the statement with all encapsulating type names prepended.
		/// </summary>
		/// <param name="Statement">Instance statement to grab name from.</param>
		/// <returns>Nested name of the statement with all encapsulating type names prepended.</returns>
		public static string GetNestedName(this IStatement Statement)
		{
			// An unnamed statement returns null rather than a partial dotted name.
			string Name = Statement.GetName();
			if (Name == null)
				return null;

			for (IScope CurrentScope = Statement.Scope.Parent; CurrentScope != null; CurrentScope = CurrentScope.Parent)
			{
				// Only type scopes add a prefix, so for a method inside class B inside class A the
				// result is "A.B.method".
				if (CurrentScope.ScopeStatement.StatementType == StatementType.Type)
					Name = CurrentScope.ScopeStatement.GetName() + "." + Name;
			}

			return Name;
		}
	}
}
