using System;
using System.Linq;

namespace Calvenex.VSDP.Parser
{
	/// <summary>
	/// Span helpers for token streams.
	/// </summary>
	public static class TokenCollectionExtensions
	{
		/// <summary>
		/// Gets the full span of the given ITokenCollection, or the string contents represented by all the tokens.
		/// </summary>
		/// <returns>Absolute file offsets of the collection.</returns>
		public static PackageUtils.ScopeSpan GetFullSpan(this ITokenStream Collection)
		{
			// Special positional check.
			if (Collection.Count == 0)
			{
				TokenStreamSegment Segment = Collection as TokenStreamSegment;

				// Return a copy of the empty span.
				if (Segment == null || Segment.Stream.Count == 0)
					return PackageUtils.ScopeSpan.Empty;

				// Merge and return absolute tokens.
				int PreviousIndex = Segment.Start + Collection.Position - 1;
				// An empty segment gets a gap span that runs from the end of the token before it
				// (or the start of the text) to just before the token it sits at, and is clamped
				// when no such token exists.
				int NextIndex = PreviousIndex + 1;
				if (NextIndex >= Segment.Stream.Count)
					NextIndex--;

				// Get Spans
				int start = PreviousIndex < 0 ? 0 : Segment.Stream[PreviousIndex].Location.End;
				int last = Segment.Stream[NextIndex].Location.Start - 1;
				// When tokens are adjacent, the span is forced to a non-negative length.
				if (last < start)
					last = start;
				return new PackageUtils.ScopeSpan(Segment.Stream[0].Location, start, last);
			}

			Token First = Collection[0];
			Token Last = Collection[Collection.Count - 1];

			// Merge and return absolute tokens.
			return new PackageUtils.UntrackedScopeSpan(First.Location.GetFullText(), First.Location.Start, Last.Location.End);
		}

	}
}
