/*
 * Gives parsers a movable cursor over a slice of a shared token list, with indexes counted from
 * the slice's start. The indexer returns zero-width EndOfFile tokens at index -1 and at Count, so
 * reading one step past either end does not throw. The Read helpers yield tokens while moving the
 * cursor, and the caller may move Position between yields. LookAhead reads ahead without moving
 * the cursor. LookAheadWithSkip moves it while scanning and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvenex.VSDP.Parser
{
	public partial interface ITokenStream
	{
		Token LookAhead(int Amount, bool SkipComments = true);
		Token Peek(bool SkipComments = true);
		Token Previous(bool SkipComments = true);
		Token Current();
		int Position { get; set; }
		int Count { get; }
		void Advance();
		bool Contains(TokenType TokenType, string Value);
		void SkipTokens(TokenType Type, int StepSize = 1);
		void SkipComments(int StepSize = 1);
	}

	[Serializable]
	public class TokenStreamSegment : IEnumerable<Token>, ITokenStream, ICloneable
	{
		/// <summary>
		/// Shared empty segment; every out-of-range index on it yields an EndOfFile token with an
		/// empty span.
		/// </summary>
		public static readonly TokenStreamSegment Empty = new TokenStreamSegment(new List<Token>(), 0, 0);
		public readonly IList<Token> Stream;

		public readonly int Start;
		public readonly int Count;
		public int End { get { return this.Start + this.Count; } }
		public readonly PackageUtils.ScopeSpan Span;
		private int _Position;
		/// <summary>
		/// Valid range is -1 through Count inclusive, the same range where the indexer still
		/// answers. The uint cast turns any negative value into a huge number, so one comparison
		/// rejects both sides. For example, with Count 5, the values 5 and -1 pass, while 6 and -2
		/// throw.
		/// </summary>
		public int Position
		{
			get { return this._Position; }
			set
			{
				if (((uint)value) > ((uint)this.Count) && value != -1)
					throw new ArgumentOutOfRangeException("value");

				this._Position = value;
			}
		}

		public TokenStreamSegment(IList<Token> Stream, int Start, int Count)
		{
			// These fields must be set before the indexer is used below, because it reads Count,
			// Start and Stream.
			this.Start = Start;
			this.Count = Count;
			this.Stream = Stream;
			this._Position = 0;

			if (this.Count == 0)
			{
				// An empty slice still gets a zero-width span anchored at the first token of the
				// whole stream, when there is one.
				if (Stream.Count == 0)
					this.Span = PackageUtils.ScopeSpan.Empty;
				else
					this.Span = new PackageUtils.ScopeSpan( Stream[0].Location, 0, 0);
			}
			else
			{
				Token First = this[0];
				Token Last = this[this.Count - 1];

				// The span runs from the start of the first token to the end of the last token.
				this.Span = new PackageUtils.ScopeSpan( First.Location, First.Location.Start, Last.Location.End);
			}
		}
		
		public Token this[int Index]
		{
			get
			{
				// Only -1 and Count are tolerated past the ends. The EndOfFile token sits at the
				// end of the last token or the start of the first token, taking its text from the
				// first token's location.
				if (Index < 0 || Index >= this.Count)
				{
					if (this.Count == 0)
						return new Token(TokenType.EndOfFile, PackageUtils.ScopeSpan.Empty);
					else if (Index == Count)
					{
						PackageUtils.ScopeStringBuffer text = this[0].Location.GetFullText();
						int start = this[this.Count - 1].Location.End;

						return new Token(TokenType.EndOfFile, new PackageUtils.UntrackedScopeSpan(text, start, start));
					}
					else if (Index == -1)
					{
						PackageUtils.ScopeStringBuffer text = this[0].Location.GetFullText();
						int start = this[0].Location.Start;

						return new Token(TokenType.EndOfFile, new PackageUtils.UntrackedScopeSpan(text, start, start));
					}
					else
						throw new ArgumentOutOfRangeException("Index");
				}

				return this.Stream[this.Start + Index];
			}
		}
		/// <summary>
		/// Enumerates only this slice's Count tokens, not the whole underlying list.
		/// </summary>
		public IEnumerator<Token> GetEnumerator()
		{
			for (int i = 0; i < this.Count; i++)
				yield return this.Stream[i + this.Start];
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			for (int i = 0; i < this.Count; i++)
				yield return this.Stream[i + this.Start];
		}
		
		int ITokenStream.Count
		{
			get { return this.Count; }
		}

		public Token Peek(bool SkipComments = true)
		{
			return this.LookAhead(1, SkipComments);
		}

		public Token Previous(bool SkipComments = true)
		{
			return this.LookAhead(-1, SkipComments);
		}
		
		public Token Current()
		{
			return this[this.Position];
		}
		
		public void Advance()
		{
			this.Position++;
		}

		/// <summary>
		/// Type is tested as flags, so several token kinds can be skipped at once. A negative
		/// StepSize walks backward. The loop stops on the first token that does not match, or when
		/// the cursor leaves 0..Count-1.
		/// </summary>
		public void SkipTokens(TokenType Type, int StepSize = 1)
		{
			while (this._Position >= 0 && this._Position < this.Count)
			{
				Token Tok = this[this._Position];

				if ((Tok.TokenType & Type) == 0)
					break;
				this.Position += StepSize;
			}
		}

		public void SkipComments(int StepSize = 1)
		{
			this.SkipTokens(TokenType.Comment, StepSize);
		}
		
		/// <summary>
		/// Yields the tokens of one statement and tracks bracket depth. It stops at EndOfFile, at a
		/// one-character symbol that ParseHelper.IsStatementEnd accepts while depth is 0, or when a
		/// closer drops depth below 0.
		/// </summary>
		public IEnumerable<Token> ReadUntilEndStatement(bool ReturnComments = false, IScope Scope = null)
		{
			int Depth = 0;

			for (Token Tok; (Tok = this.Current()).TokenType != TokenType.EndOfFile; )
			{
				if (Tok.TokenType == TokenType.Symbol)
				{
					string Parsed = Tok.Value;

					if (Parsed.Length == 1)
					{
						switch (Parsed[0])
						{
							default:
							{
								if (Depth == 0 && ParseHelper.IsStatementEnd(this, null))
									yield break;
							} break;
						}

						bool Opening;

						if (ParseHelper.IsTokenNesting(Tok, out Opening))
						{
							Depth += Opening ? 1 : -1;

							if (Depth < 0)
								yield break;
						}
					}
					else
					{
						// Multi-character symbols are passed over without being yielded and
						// without changing the depth.
						this.Advance();
						continue;			// Broken symbol / unexpected symbol in code, skip these.
					}
				}
				else if (Tok.TokenType == TokenType.Comment && !ReturnComments)
				{
					this.Advance();
					continue;			// Never return comments in document
				}

				int Before = this.Position;

				yield return Tok;

				if (this.Position == this.Count)
					yield break;

				// If the consumer moved the cursor during the yield, the tokens it jumped over
				// (Before+1..After) are scanned for brackets so depth stays right. For example,
				// yielding at 3 while the consumer sets Position to 6 scans tokens 4 to 6 and then
				// resumes at 7.
				int After = this.Position;
				this.Advance();

				for (int i = Before + 1; i <= After; i++)
				{
					bool IsOpening;

					if (ParseHelper.IsTokenNesting(this[i], out IsOpening))
					{
						Depth += IsOpening ? 1 : -1;

						if (Depth < 0)
						{
							ParsingErrorNotifier.NotifyError(Scope == null ? null : Scope.Root, Tok.Location, "Possible missing parentheses. Read until past of end of statement by manually altering position in ReadUntilEndStatement.");
							yield break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Yields tokens until one matching the Type flags has a value in Values; a null Values
		/// never matches. Comments that do not match Type are skipped. A negative StepSize reads
		/// backward and stops at index 0.
		/// </summary>
		public IEnumerable<Token> ReadUntilMatch(string[] Values, TokenType Type = TokenType.Symbol, int StepSize = 1, bool ReturnComments = false)
		{
			for (Token Tok; (Tok = this.Current()).TokenType != TokenType.EndOfFile; )
			{
				if ((Type & Tok.TokenType) != 0)
				{
					if (Values != null && Values.Contains(Tok.Value))
						yield break;
				}
				else if (Tok.TokenType == TokenType.Comment && !ReturnComments)
				{
					this.Position += StepSize;
					continue;
				}

				yield return Tok;

				// Current() is read again here because the consumer may have moved the cursor
				// during the yield.
				if (this.Current().TokenType == TokenType.EndOfFile || (StepSize < 0 && this.Position == 0))
					yield break;

				this.Position += StepSize;

				if (StepSize < 0 && this.Position < 0)
				{
					this.Position = 0;
					yield break;
				}
			}
		}
		
		public Token LookAhead(int Amount, bool SkipComments = true)
		{
			// The raw offset is used here, and null is returned out of range rather than the
			// synthetic EndOfFile token.
			if (!SkipComments)
			{
				int Pos = this.Position + Amount;

				if (Pos < 0 || Pos >= this.Count)
					return null;
				return this[Pos];
			}

			int TargetPosition = this.Position + Amount;
			int Multiplier = Amount > 0 ? 1 : -1;

			// Each comment met from the current token onward pushes the target one step further.
			// For example, at Position 2 with Amount 2 and a comment at 3, the target becomes 5.
			for (int i = this.Position; Multiplier > 0 ? i <= TargetPosition : i >= TargetPosition; i += Multiplier)
			{
				if (i < 0 || i >= this.Count)
					return null;		// Out of bounds, no tokens left in this stream

				Token Tok = this[i];

				if (Tok.TokenType == TokenType.Comment)
					TargetPosition += Multiplier;
			}

			if (TargetPosition < 0 || TargetPosition >= this.Count)
				return null;
			return this[TargetPosition];
		}

		/// <summary>
		/// Works like LookAhead, but a nesting symbol counts as one step together with everything
		/// ParseHelper.Match pairs with it.
		/// </summary>
		public Token LookAheadWithSkip(int Amount, IScope Scope = null)
		{
			int TargetPosition = this.Position + Amount;
			int Multiplier = Amount > 0 ? 1 : -1;
			int CurrentPosition = this.Position;

			try
			{
				// The scan uses _Position directly because ParseHelper.Match reads from this
				// stream's cursor.
				this._Position += Multiplier;	// Set to start at next token instead of current

				for (; Multiplier > 0 ? this._Position <= TargetPosition : this._Position >= TargetPosition; this._Position += Multiplier)
				{
					if (this._Position < 0 || this._Position >= this.Count)
						return null;		// Out of bounds, no tokens left in this stream

					Token Tok = this[this._Position];

					if (Tok.TokenType == TokenType.Comment)
						TargetPosition += Multiplier;
					else if (Tok.TokenType == TokenType.Symbol && ParseHelper.IsTokenNesting(Tok))
					{
						TargetPosition += (ParseHelper.Match(this, Scope).Count + 2/* +2 for the first parens -- */) * Multiplier;
						// Stepping back before the loop's increment leaves the cursor where Match
						// left it.
						this._Position -= Multiplier;
					}
				}

				if (TargetPosition < 0 || TargetPosition >= this.Count)
					return null;
				return this[TargetPosition];
			}
			finally
			{
				// The caller's cursor is restored even on an early return or an exception.
				this.Position = CurrentPosition;
			}
		}
		
		/// <summary>
		/// Maps a text offset to a slice index. The token containing the offset wins. An offset
		/// before the first token gives 0, and one past the last gives Count-1. In a gap,
		/// EstimateType chooses. For example, with the previous token ending at 10, the next
		/// starting at 20 and the offset at 13, Closest returns the previous token (3 &lt; 7); a
		/// tie also goes to the previous token.
		/// </summary>
		public int CalculateClosestTokenIndex(int Position, EstimateType EstimateType)
		{
			int Result = 0;
			Token Prev = null;

			foreach (var c in this)
			{
				if (c.Location.Contains(Position))
					return Result;
				else if (c.Location.Start > Position)
				{
					if (Prev == null)
						return Result;
					else if (EstimateType == EstimateType.Closest)
					{
						int Before = Position - Prev.Location.End;
						int After = c.Location.Start - Position;

						return Before > After ? Result : Result - 1;
					}
					else if (EstimateType == EstimateType.Next)
						return Result;
					else if (EstimateType == EstimateType.Previous)
						return Result - 1;
					throw new NotSupportedException();
				}
				Result++;
				Prev = c;
			}

			// An empty slice yields -1 here.
			return this.Count - 1;
		}

		public int CalculateTokenIndex(int Position)
		{
			int Result = 0;

			foreach (var c in this)
			{
				if (c.Location.Contains(Position))
					return Result;
				Result++;
			}
			// -1 means no token covers the offset, including offsets that fall in gaps.
			return -1;
		}

		public object Clone()
		{
			// The copy shares the same list, but its cursor starts at 0 instead of copying
			// Position.
			return new TokenStreamSegment(this.Stream, this.Start, this.Count);
		}

		internal bool EOF()
		{
			// True at -1 and Count, the two indexes where the indexer returns synthetic EndOfFile
			// tokens.
			return this._Position < 0 || this._Position >= this.Count;
		}

		public bool Contains(TokenType TokenType, string Value)
		{
			foreach (Token Tok in this)
			{
				// A null Value matches any token whose type overlaps the flags.
				if ((TokenType & Tok.TokenType) > 0 && (Value == null || Tok.Value == Value))
					return true;
			}

			return false;
		}
	}
}
