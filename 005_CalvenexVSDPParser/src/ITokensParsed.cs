/*
 * Carries a piece of text together with the spans of its comments and strings. GetAllSpans yields
 * the comment spans first, then the string spans; both arrays must be non-null.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;

namespace Calvenex.VSDP.Parser
{
	public interface ITokensParsed
	{
		ParsedSpan GetParsedSpan();
	}

	public struct ParsedSpan
	{
		public readonly string Text;
		public readonly Span[] CommentSpans;
		public readonly Span[] StringSpans;

		public ParsedSpan(string Text, Span[] CommentSpans, Span[] StringSpans)
		{
			this.CommentSpans = CommentSpans;
			this.StringSpans = StringSpans;
			this.Text = Text;
		}

		public IEnumerable<Span> GetAllSpans()
		{
			for (int i = 0; i < this.CommentSpans.Length; i++)
				yield return this.CommentSpans[i];
			for (int i = 0; i < this.StringSpans.Length; i++)
				yield return this.StringSpans[i];
		}
	}
}
