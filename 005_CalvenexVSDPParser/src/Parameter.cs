/*
 * A variable declaration used as a parameter, whose documentation is not loaded on its own but
 * looked up under the Params entry of the documentation of the statement that owns its scope.
 */
using PackageUtils;
using System;

namespace Calvenex.VSDP.Parser
{
	[Serializable]
	public class Parameter : VariableDeclarationStatement
	{
		private Parameter() { }

		public Parameter(ScopeSpan NameSpan, ScopeSpan TypeSpan, IStatement Initializer, IScope Owner, TokenStreamSegment Tokens)
			: base(NameSpan, TypeSpan, Owner, Tokens, Initializer)
		{

		}
		
		internal void SetOwner(IScope Owner)
		{
			this.Scope = Owner;
		}

		public override string ToString()
		{
			string Modifiers = this.Modifiers.ToReadableLowercaseString();
			// Empty modifiers and a blank name are left out, so an unnamed parameter prints as its
			// type alone.
			string Result = (!string.IsNullOrWhiteSpace(Modifiers) ? Modifiers + " " : "") + (string)Type + " " + (!string.IsNullOrWhiteSpace((string)Name) ? (string)Name + " " : "");
			if (AssignmentStatement != null && !string.IsNullOrWhiteSpace(AssignmentStatement.Span.GetText()))
			{
				Result += " = " + AssignmentStatement.ToString();
			}
			return Result.Trim();
		}

		protected override bool IsDocumentationLoaded
		{
			get
			{
				return true;
			}
			set
			{
			}
		}

		protected override void LoadDocumentation()
		{
		}

		public override Documentation Documentation
		{
			get
			{
				// An unnamed parameter is looked up by its type text instead; with both name and
				// type blank there is no key, so null is returned.
				if (Scope.ScopeStatement.HasDocumentation == false || (string.IsNullOrWhiteSpace(Name.Identifier) && string.IsNullOrWhiteSpace(Type.Identifier)))
				{
					return null;
				}
				return Scope.ScopeStatement.Documentation.TryGetDocumentation("Params", !string.IsNullOrWhiteSpace(Name.Identifier) ? Name.Identifier : Type.Identifier);
			}
		}
	}
}
