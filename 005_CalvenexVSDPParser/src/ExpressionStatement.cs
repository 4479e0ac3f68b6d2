/*
 * A statement of expression kind over a token segment, whose string form is just the source text
 * its span covers.
 */
using System;
using System.Diagnostics.Contracts;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
	[Serializable]
	public class ExpressionStatement : BasicStatement
	{
		private ExpressionStatement() { }
		public ExpressionStatement(IScope Owner, TokenStreamSegment Tokens) : base(Owner, Tokens) { }

		public override StatementType StatementType
		{
			get { return StatementType.Expression; }
		}

		public override string ToString()
		{
			return Span.GetText();
		}
	}
}
