/*
 * Static helpers for the parser. They match brackets over token streams (Match, IsStatementEnd)
 * and over raw text (GetMatchingBrace), with ':' treated as an opener closed by '}'. They recover
 * a qualified name around a token or text offset by walking backward to its start and handing the
 * rest to Parser.ReadQualifiedIdentifier. They also turn modifier text into Modifier flags and
 * merge those flags. The token helpers share state through the segment's Position: Match and
 * GetQualifiedName move it and leave it moved, while IsStatementEnd restores it; Match and
 * IsStatementEnd call each other, so a backward search from '}' may run nested searches of its
 * own.
 */
using System;
using System.Linq;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
	using System;

	public static class ParseHelper
	{
		/// <summary>
		/// Moves Position from a single-character bracket or ':' to its partner and returns the
		/// tokens strictly between them. An opener searches forward, a closer backward, and ':'
		/// forward to the '}' that ends its block. On success Position is left one step beyond the
		/// partner in the search direction, which callers such as GetQualifiedName and
		/// IsStatementEnd rely on. Throws if the current token is not such a bracket.
		/// </summary>
		public static TokenStreamSegment Match(TokenStreamSegment Stream, IScope Scope)
		{
			Token currentToken = Stream.Current();

			string value = currentToken.Value;

			if (value.Length != 1 || !IsBrace(value[0]))
				throw new InvalidOperationException("Attempted match current token but it was not a brace.");

			// A ':' block may run to the end of the stream, so a failed search that began at ':'
			// is not reported.
			bool ignoreUnablesToMatch = (value[0] == ':');
			
			char delimiter = GetMatchingDelimiter(value[0]);

			// IsClosingBrace returns bool?, so only a closing delimiter keeps the search forward:
			// '(' looks for ')' with +1, while ')' looks for '(' with -1.
			int direction = 1;

			if (IsClosingBrace(delimiter) == false)
				direction = -1;

			// start is the first token inside the group in search order; positions are relative to
			// the segment, and Stream.Start is added only when the result is built.
			int start = (Stream.Position += direction);

			// The walk ends at the end-of-file token; tokens that are not single-character symbols
			// are stepped over.
			while ((currentToken = Stream.Current()).TokenType != TokenType.EndOfFile)
			{
				if (currentToken.TokenType != TokenType.Symbol)
				{
					Stream.Position += direction;

					continue;
				}

				string symbol = currentToken.Value;

				char current;

				if (symbol.Length != 1)
				{
					Stream.Position += direction;

					continue;
				}

				// Besides the exact partner, a backward search from '}' also stops at a ':' that
				// IsStatementEnd accepts, since such a ':' opens the block the '}' closes.
				// IsStatementEnd may call Match again but restores Position before returning.
				if ((current = symbol[0]) == delimiter || (direction < 0 && delimiter == '{' && current == ':' && IsStatementEnd(Stream, Scope)))
				{
					int end = Stream.Position;

					// A backward search finds the end before the start, so the two are swapped to
					// keep the length positive; the segment then starts after the opener and takes
					// the token before the closer.
					if (direction < 0)
					{
						int temp = start;
						start = end + 1;
						end = temp + 1;
					}

					// Stepping past the partner lets a caller, or an outer Match that recursed
					// here, resume after the whole group.
					Stream.Position += direction;

					// Forward with '(' at 4 and ')' at 7: start 5, end 7, length 2, giving tokens
					// 5 and 6. Backward from ')' at 7: start was 6 and end 4, so the swap gives
					// start 5 and end 7, the same segment.
					return new TokenStreamSegment(Stream.Stream, start + Stream.Start, end - start);
				}

				// ':' is excluded here, so a ':' met during a search never starts an inner match.
				if (IsBraceExcludingAttribute(current))
				{
					// A bracket that opens in the search direction (an opener going forward, a
					// closer going backward) begins a nested group, which the recursive call skips
					// whole; a bracket of the other kind that is not the delimiter is just stepped
					// over.
					if (IsClosingBrace(current) != (direction > 0))
					{
						Match(Stream, Scope);

						continue;
					}
				}
				
				Stream.Position += direction;
			}

			if (!ignoreUnablesToMatch)
			{
				ScopeSpan currentTokenLocation = currentToken.Location;

				// After a failed search currentToken is the end-of-file token, so the error is
				// placed at its location, against the scope's root when a scope is given.
				ParsingErrorNotifier.NotifyError(Scope == null ? null : Scope.Root, currentTokenLocation, "Unable to find '" + delimiter + "' to match token '" + value + "'.");
			}

			// The fallback segment runs from start to the end of the stream segment.
			return new TokenStreamSegment(Stream.Stream, Stream.Start + start, (Stream.Count - start));
		}

		/// <summary>
		/// The text twin of Match: returns the index of the bracket that pairs with the one at
		/// Position, searching forward from an opener (or ':') and backward from a closer, or -1
		/// when there is none.
		/// </summary>
		public static int GetMatchingBrace(string Text, int Position)
		{
			// Text[Position] must be a bracket or ':'; GetMatchingDelimiter throws for anything
			// else.
			char delimiter = GetMatchingDelimiter(Text[Position]);

			// ':' is not a closer, so it searches forward for '}'.
			int direction = IsClosingBrace(Text[Position]) == true ? -1 : 1;

			for (int i = Position + direction; i >= 0 && i < Text.Length; i += direction)
			{
				char current = Text[i];

				if (current == delimiter)
					return i;

				// A nested brace that opens against the search direction is skipped as a whole.
				if (IsBraceExcludingAttribute(current) && IsClosingBrace(current) != (direction > 0))
				{
					// In "f(a[1])" from index 1, the '[' at 3 is nested; the call returns 5 and
					// the loop goes on at 6, which is returned. An unmatched nested bracket fails
					// the whole search.
					if ((i = GetMatchingBrace(Text, i)) == -1)
						return -1;
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns the bare symbol name of a name as ReadQualifiedIdentifier writes it: template
		/// arguments, '*' and '&', bracket suffixes and type-constructor wrappers such as
		/// "const(...)" are taken off, so "const(Foo!(int))*" gives "Foo". Dots are kept.
		/// </summary>
		public static string GetRealName(string Name)
		{
			string result = "";

			for (int i = 0; i < Name.Length; ++i)
			{
				char current = Name[i];

				// Letters, digits, '_' and '.' are kept; any other character not handled below,
				// such as '*', '&' or ',', is dropped.
				if (char.IsLetterOrDigit(current) || current == '_' || current == '.')
					result += current;
				else if (current == '!')
				{
					// A template argument is either a bracketed list or a single token.
					if (i + 1 < Name.Length && Name[i + 1] == '(')
					{
						// i jumps to the ')' closing the argument list; with no such ')', the name
						// read so far is returned.
						if ((i = GetMatchingBrace(Name, i + 1)) == -1)
							break;
					}
					else
						while (i + 1 < Name.Length && (char.IsLetterOrDigit(Name[i + 1]) || Name[i + 1] == '_'))
							++i;
				}
				else if (current == '(' || current == '[' || current == '{')
				{
					// Brackets not after '!' are skipped with their content, and an unmatched one
					// ends the name.
					int end = GetMatchingBrace(Name, i);

					if (end == -1)
						break;

					// A type constructor such as const(T) stands for the type inside it.
					string wrapper = result.Substring(result.LastIndexOf('.') + 1);

					// Only a '(' qualifies, and only when the text after the last '.' read so far
					// is a type modifier. The wrapper word is cut from the end of result and
					// replaced by the real name of the bracket's content, so any prefix up to the
					// dot stays. Otherwise the content is dropped, so "foo(int)" gives "foo".
					if (current == '(' && BasicIdentifiers.TypeModifiers.Contains(wrapper))
						result = result.Substring(0, result.Length - wrapper.Length) + GetRealName(Name.Substring(i + 1, end - i - 1));

					i = end;
				}
				else if (char.IsWhiteSpace(current) && result.Length != 0)
					break;
			}

			// Whitespace ends the name only once something has been read, so " Foo bar" gives
			// "Foo".
			return result;
		}

		/// <summary>
		/// Same test with the direction thrown away.
		/// </summary>
		public static bool IsTokenNesting(Token Token)
		{
			bool isOpen;

			return IsTokenNesting(Token, out isOpen);
		}

		/// <summary>
		/// True only for a single-character round, square or curly bracket, with IsOpen telling
		/// whether it opens. ':' and longer values give false with IsOpen false.
		/// </summary>
		public static bool IsTokenNesting(Token Token, out bool IsOpen)
		{
			IsOpen = false;

			string value = Token.Value;

			if (value.Length != 1)
				return false;

			char delimiter = value[0];

			if (IsBraceExcludingAttribute(delimiter))
			{
				// The cast cannot fail, because IsClosingBrace is never null for these six
				// characters.
				IsOpen = !(bool)IsClosingBrace(delimiter);

				return true;
			}

			return false;
		}

		public static string GetQualifiedName(Module Module, int Point, bool ReadRight = true)
		{
			ScopeSpan nameSpan;

			return GetQualifiedName(Module, Point, out nameSpan, ReadRight);
		}

		/// <summary>
		/// Walks backward from the identifier over '.'-separated parts, each an identifier or a
		/// closing-bracket group, then lets Parser.ReadQualifiedIdentifier read from where the walk
		/// stopped. Returns null, with NameSpan null, when the token is not an identifier.
		/// Tokens.Position is changed and not restored here.
		/// </summary>
		public static string GetQualifiedName(TokenStreamSegment Tokens, int IndexInTokens, IScope Scope, out ScopeSpan NameSpan, bool ReadRight = true)
		{
			Token token = Tokens[IndexInTokens];

			NameSpan = null;

			if (token.TokenType != TokenType.Identifier)
				return null;

			Tokens.Position = IndexInTokens;

			// endPoint is handed to ReadQualifiedIdentifier: -1 when ReadRight, otherwise the
			// starting identifier's index.
			int endPoint = Tokens.Position;

			if (ReadRight)
				endPoint = -1;

			// readMember alternates: when true the token before must be '.', when false it must be
			// an identifier or a closing bracket.
			bool readMember = true;

			while (Tokens.Position > 0)
			{
				Token previous = Tokens.LookAhead(-1, true);

				if (readMember)
				{
					// Only a comment or a '.' keeps the walk going; anything else means the name
					// begins at the current token.
					if (previous.TokenTypeOrDefault() != TokenType.Comment && (previous.TokenTypeOrDefault() != TokenType.Symbol || previous.ValueOrDefault() != "."))
						break;

					if (previous.TokenType == TokenType.Comment)
					{
						Tokens.Position -= 1;

						continue;
					}
				}
				else if (previous.TokenType == TokenType.Symbol)
				{
					string symbol;

					if ((symbol = previous.Value).Length != 1)
						break;

					char brace;

					if (!IsBrace(brace = symbol[0]))
						break;

					// Only ')', ']' or '}' can end an earlier part; ':' and openers stop the walk.
					if (IsClosingBrace(brace) != true)
						break;

					// These steps bring Position back onto the closing bracket so Match searches
					// backward from it.
					Tokens.SkipComments(-1);
					Tokens.Position -= 1;
					Tokens.SkipComments(-1);

					Match(Tokens, Scope);

					// Match leaves Position one token before the opener. Unless that token is a
					// symbol other than '!', Position steps back onto the opener so the shared
					// decrement below lands on that token. In foo(x).bar, for example, it lands on
					// foo.
					if (Tokens.Current().TokenType != TokenType.Symbol || Tokens.Current().Value == "!")
						Tokens.Position += 1;
					
					// Set false so the toggle below makes the next step look for a '.' before the
					// group's owner.
					readMember = false;
				}
				else if (previous.TokenType != TokenType.Identifier && previous.TokenType != TokenType.Comment)
				{
					break;
				}
				
				Tokens.Position -= 1;
				readMember = !readMember;
			}

			string qualifiedName = Parser.ReadQualifiedIdentifier(Tokens, Scope, out NameSpan, endPoint);

			return qualifiedName;
		}

		/// <summary>
		/// Maps a text offset to a token index and the module's scope at that point, returning null
		/// when either is missing.
		/// </summary>
		public static string GetQualifiedName(Module Module, int Point, out ScopeSpan NameSpan, bool ReadRight = true)
		{
			NameSpan = null;
			
			var tokens = Module.Tokens;

			var tokenIndex = Module.Tokens.CalculateTokenIndex(Point);

			if (tokenIndex is -1)
				return null;
			
			var scope = Module.GetScopeAtPoint(Point);

			if (scope is null)
				return null;

			return GetQualifiedName(tokens, tokenIndex, scope, out NameSpan, ReadRight);
		}

		/// <summary>
		/// Linear scan using IEquatable Equals; stops at the first equal element and gives false
		/// for an empty array.
		/// </summary>
		public static bool ArrayContains<T>(T[] Array, T Element)
			where T : IEquatable<T>
		{
			for (int i = 0; i < Array.Length; ++i)
			{
				if (Array[i].Equals(Element))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Three-valued: false for openers including ':', true for closers, null for any other
		/// character, so callers compare with true or false.
		/// </summary>
		public static bool? IsClosingBrace(char Delimiter)
		{
			switch (Delimiter)
			{
				case '{':
				case '[':
				case '(':
				case ':':
					return false;
				case '}':
				case ']':
				case ')':
					return true;
				default:
					break;
			}

			return null;
		}

		/// <summary>
		/// Decides whether the current symbol ends a statement. '{' and ';' always do. A ':' ends
		/// one unless an identifier, an object-declaration keyword or a template constraint's "if"
		/// comes before it, possibly past a bracketed group, and even then it does when '@' comes
		/// before that. The stream position
		/// is restored afterwards.
		/// </summary>
		public static bool IsStatementEnd(TokenStreamSegment Stream, IScope Scope)
		{
			Token currentToken = Stream.Current();

			if (currentToken.TokenType != TokenType.Symbol)
				return false;

			string symbol = currentToken.Value;

			if (symbol.Length != 1)
				return false;

			char current = symbol[0];
			
			if (current == '{' || current == ';')
				return true;

			if (current != ':')
				return false;

			int lastPosition = Stream.Position;

			try
			{
				// Steps to the token before the ':', past comments.
				Stream.Position -= 1;

				while (Stream.Position > 0 && Stream.Current().TokenType == TokenType.Comment)
					Stream.Position -= 1;

				Token pevious = Stream.Current();
				
				bool previousIsOpen;

				// If that token closes a bracket group, Match moves Position to the token before
				// its opener, so "name(args):" is judged by name.
				if (IsTokenNesting(pevious, out previousIsOpen) && !previousIsOpen)
					Match(Stream, Scope);

				pevious = Stream.Current();

				// The token before the one tested, so "@ name :" ends a statement while "name :"
				// alone does not.
				Token symbolBeforeIdentifier = Stream.LookAhead(-1, true);

				bool retVal = true;
				
				if (pevious != null && (pevious.TokenType == TokenType.Identifier || (pevious.TokenType == TokenType.Keyword && (BasicIdentifiers.ObjectDeclarations.Contains(pevious.Value) || pevious.Value == "if"))))
					retVal = false;

				if (symbolBeforeIdentifier.IsSymbolWithValue("@"))
					retVal = true;

				return retVal;
			}
			finally
			{
				// Restoring in finally keeps the caller's position, such as Match's running
				// search, intact even if an exception escapes.
				Stream.Position = lastPosition;
			}
		}

		/// <summary>
		/// ':' maps to '}', but nothing maps back to ':'; Match handles a ':' opener found from '}'
		/// itself. Any other character throws ArgumentException.
		/// </summary>
		public static char GetMatchingDelimiter(char Brace)
		{
			switch (Brace)
			{
				case '(':
					return ')';
				case ')':
					return '(';
				case '[':
					return ']';
				case ']':
					return '[';
				case '{':
					return '}';
				case '}':
					return '{';
				case ':':
					return '}';
				default:
					break;
			}

			throw new ArgumentException("Invalid delimiter " + Brace);
		}

		public static bool IsBrace(char Character)
		{
			return (Character == '(' || Character == ')' || Character == '[' || Character == ']' || Character == '{' || Character == '}' || Character == ':');
		}

		/// <summary>
		/// Same set as IsBrace without ':', used wherever ':' must not count as nesting.
		/// </summary>
		public static bool IsBraceExcludingAttribute(char Character)
		{
			return (Character == '(' || Character == ')' || Character == '[' || Character == ']' || Character == '{' || Character == '}');
		}

		/// <summary>
		/// ORs ValueAppending into Modifier, keeping exclusive groups consistent. Final and
		/// Abstract displace each other, and Override displaces Final. Each of Private, Protected,
		/// Public and Package displaces the other three through RemoveFlag, so Public|Static plus
		/// Private gives Static|Private. An unlisted value such as Deprecated throws.
		/// </summary>
		public static Modifier AppendModifier(Modifier Modifier, Modifier ValueAppending)
		{
			switch (ValueAppending)
			{
				case Modifier.None:
				case Modifier.Const:
				case Modifier.Export:
				case Modifier.Static:
				case Modifier.Align:
				case Modifier.Version:
				case Modifier.Unknown:
				case Modifier.Debug:
				case Modifier.NoThrow:
				case Modifier.Pure:
				case Modifier.Extern:
				case Modifier.Scope:
				case Modifier.Synchronized:
				case Modifier.Shared:
				case Modifier.Ref:
				case Modifier.System:
				case Modifier.Disable:
				case Modifier.Trusted:
				case Modifier.Property:
				case Modifier.Safe:
				case Modifier.Lazy:
				case Modifier.Immutable:
				case Modifier.In:
				case Modifier.Out:
				case Modifier.Inout:
				case Modifier.__GShared:
				case Modifier.Volatile:
				case Modifier.Template:
				case Modifier.If:
					return (Modifier | ValueAppending);
				case Modifier.Final:
					return Modifier.RemoveFlag(Modifier.Abstract) | Modifier.Final;
				case Modifier.Abstract:
					return Modifier.RemoveFlag(Modifier.Final) | Modifier.Abstract;
				case Modifier.Override:
					return Modifier.RemoveFlag(Modifier.Final) | Modifier.Override;
				case Modifier.Private:
					return Modifier.RemoveFlag(Modifier.Protected).RemoveFlag(Modifier.Public).RemoveFlag(Modifier.Package) | Modifier.Private;
				case Modifier.Protected:
					return Modifier.RemoveFlag(Modifier.Private).RemoveFlag(Modifier.Public).RemoveFlag(Modifier.Package) | Modifier.Protected;
				case Modifier.Public:
					return Modifier.RemoveFlag(Modifier.Private).RemoveFlag(Modifier.Protected).RemoveFlag(Modifier.Package) | Modifier.Public;
				case Modifier.Package:
					return Modifier.RemoveFlag(Modifier.Private).RemoveFlag(Modifier.Protected).RemoveFlag(Modifier.Public) | Modifier.Package;
				default:
					break;
			}

			throw new ArgumentException("Unknown modifier " + ValueAppending);
		}

		/// <summary>
		/// True for modifiers that may carry a parenthesized argument, as in extern(C);
		/// ParseModifier uses it to refuse an argument on the others. Unlisted values throw
		/// NotImplementedException.
		/// </summary>
		public static bool ModifierContainsParameter(Modifier Modifier)
		{
			switch (Modifier)
			{
				case Modifier.None:
				case Modifier.Const:
				case Modifier.Export:
				case Modifier.Static:
				case Modifier.Final:
				case Modifier.Override:
				case Modifier.Private:
				case Modifier.Public:
				case Modifier.Protected:
				case Modifier.Abstract:
				case Modifier.Package:
				case Modifier.Unknown:
				case Modifier.NoThrow:
				case Modifier.Pure:
				case Modifier.Shared:
				case Modifier.Ref:
				case Modifier.System:
				case Modifier.Disable:
				case Modifier.Trusted:
				case Modifier.Property:
				case Modifier.Safe:
				case Modifier.Lazy:
				case Modifier.Immutable:
				case Modifier.In:
				case Modifier.Out:
				case Modifier.Inout:
				case Modifier.__GShared:
				case Modifier.Volatile:
					return false;
				case Modifier.Version:
				case Modifier.Align:
				case Modifier.Deprecated:
				case Modifier.If:
				case Modifier.Debug:
				case Modifier.Extern:
				case Modifier.Scope:
				case Modifier.Synchronized:
				case Modifier.Template:
					return true;
				default:
					break;
			}
			
			throw new NotImplementedException("Unknown modifier '" + Modifier + "'.");
		}

		public static string GetUpToNonAlphanumeric(string Text, bool AllowUnderscore = false, bool SkipFirstIfAt = false)
		{
			for (int i = 0; i < Text.Length; ++i)
			{
				if (!char.IsLetterOrDigit(Text[i]))
				{
					if (Text[i] != '_' || !AllowUnderscore)
					{
						if (i != 0 || !SkipFirstIfAt || Text[i] != '@')
							return Text.Substring(0, i);
					}
				}
			}

			return Text;
		}

		public static Modifier ParseModifier(string ModifierName)
		{
			if (ModifierName != null)
				ModifierName = ModifierName.Trim();

			Modifier retVal = ParseModifier<Modifier>(ModifierName, Modifier.Unknown);

			if (retVal == Modifier.Safe || retVal == Modifier.Trusted || retVal == Modifier.Property || retVal == Modifier.Disable || retVal == Modifier.System)
			{
				if (ModifierName[0] != '@')
					return Modifier.Unknown;
			}

			int parenIndex = ModifierName.IndexOf('(');

			// When the whole text fails, only the part before '(' is parsed: "extern(C)" gives
			// Extern, while "static(x)" parses as Static and is refused by the check below.
			if (retVal is Modifier.Unknown && parenIndex != -1)
				retVal = ParseModifier<Modifier>(ModifierName.Substring(0, parenIndex).Trim(), Modifier.Unknown);

			if (retVal is Modifier.Unknown)
				return retVal;

			if (!ModifierContainsParameter(retVal) && ModifierName.Contains('('))
				return Modifier.Unknown;

			return retVal;
		}

		/// <summary>
		/// Rejects blank text, a first character other than a letter, '_' or '@', and an upper-case
		/// first character once one '@' is dropped. The rest is matched by name ignoring case.
		/// </summary>
		private static T ParseModifier<T>(string ModifierName, T UnknownValue)
			where T : struct, IConvertible
		{
			if (String.IsNullOrWhiteSpace(ModifierName))
				return UnknownValue;

			char first = ModifierName[0];

			if (!char.IsLetter(first) && first != '_' && first != '@')
				return UnknownValue;
			
			if (ModifierName[0] == '@')
				ModifierName = ModifierName.Substring(1);

			if (String.IsNullOrWhiteSpace(ModifierName))
				return UnknownValue;

			// Because of this check "nothrow" gives NoThrow while "NoThrow" gives UnknownValue,
			// even though TryParse ignores case.
			if (Char.IsUpper(ModifierName[0]))
				return UnknownValue;

			T result;

			if (!Enum.TryParse(ModifierName, true, out result))
				result = UnknownValue;

			return result;
		}
	}
}
