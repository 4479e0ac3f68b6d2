/*
 * A declaration of a variable with optional name, type and initializer, where a missing name or
 * type reads as a fallback reference rather than null.
 */
using System;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
	[Serializable]
	public class VariableDeclarationStatement : BasicStatement
	{
		private Reference _Name;
		private Reference _Type;
		private IStatement _AssignmentStatement;

		protected VariableDeclarationStatement() { }
		public VariableDeclarationStatement(ScopeSpan NameSpan, ScopeSpan TypeSpan, IScope Owner, TokenStreamSegment Tokens, IStatement AssignmentStatement) : base(Owner, Tokens)
		{
			if (NameSpan != null)
			{
				_Name = new Reference(NameSpan, ReferenceType.Declaration);
			}
			if (TypeSpan != null)
			{
				_Type = new Reference(TypeSpan, ReferenceType.Reference);
			}

			_AssignmentStatement = AssignmentStatement;
		}

		public IStatement	AssignmentStatement { get { return _AssignmentStatement; } }
		/// <summary>
		/// Neither getter returns null: with no name span an empty reference of kind None is made,
		/// and with no type span a reference to the text auto, so an untyped declaration reads as
		/// auto.
		/// </summary>
		public Reference	Name		{ get { return _Name ?? new Reference(ScopeSpan.Empty, ReferenceType.None); } }
		public Reference	Type		{ get { return _Type ?? new Reference(ScopeSpan.FromText("auto"), ReferenceType.Reference); } }

		public override StatementType StatementType
		{
			get
			{
				return StatementType.Variable;
			}
		}

		public override string ToString()
		{
			string Result = Modifiers.ToReadableLowercaseString() + " " + (string)Type + " " + (string)Name;
			// The initializer is appended only when its text is not blank, e.g. with no modifiers
			// the result is " int x = 5", the leading space coming from the empty modifier string.
			if (_AssignmentStatement != null && !string.IsNullOrWhiteSpace(_AssignmentStatement.Span.GetText()))
			{
				Result += " = " + _AssignmentStatement.ToString();
			}
			return Result;
		}
	}
}
