/*
 * Turns source text into a list of Token objects. Scan calls Split, which walks the text and asks
 * CalculateEnd where the token at each non-whitespace character ends. CalculateEnd handles
 * operators, identifiers and numbers itself and calls GetStringEndPos and GetCommentEndPos for
 * literals and comments. Scan then gives each span a TokenType, first from the BasicIdentifiers
 * sets and then from its first two characters, and closes the list with an EndOfFile token.
 * Problems are reported through NotifyError and scanning carries on past them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Calvenex.VSDP.Parser
{
    [Serializable]
    public sealed class Token
    {
        public readonly TokenType TokenType;
        public readonly PackageUtils.ScopeSpan Location;

        /// <summary>
        /// Re-reads the text through Location on each access rather than storing it.
        /// </summary>
        public string Value
        {
            get { return Location.GetText(); }
        }

        public Token(TokenType Type, PackageUtils.ScopeSpan Location)
        {
            this.TokenType = Type;
            this.Location = Location;
        }

        public override string ToString()
        {
            return Value + " (" + TokenType + ")";
        }
    }

    public static partial class Scanner
    {
        /// <summary>
        /// Text longer than four characters that starts with "ddoc", in any case, gives an empty
        /// stream without even an EndOfFile token; exactly "ddoc" is still scanned. Split's list is
        /// reused on the next call on this thread, so Scan copies every span into Tokens before
        /// returning.
        /// </summary>
        public static TokenStream Scan(string Text, string FilePath)
        {
            // If we're reparsing autogen documentation (ie "ddoc" at the start of a file)
            if (Text.Length > 4 && Text.Substring(0, 4).Equals("ddoc", StringComparison.InvariantCultureIgnoreCase))
                return new TokenStream(new List<Token>());
            PackageUtils.ScopeSpan Span = PackageUtils.ScopeSpan.FromText(Text);
            IList<PackageUtils.ScopeSpan> SplitText = Split(Text, FilePath, Span);
            // The starting capacity guesses one token per five characters; the list grows past it
            // as needed.
            List<Token> Tokens = new List<Token>(Text.Length / 5);
            for (int x = 0; x < SplitText.Count; x++)
            {
                PackageUtils.ScopeSpan Current = SplitText[x];
                string CurrentText = Current.GetText();
                Token NewToken;
                // Modifier words become Modifier tokens, except a TypeModifiers word whose next
                // span is "(", which becomes an Identifier.
                if (BasicIdentifiers.ModifiersSet.Contains(CurrentText))
                {
                    PackageUtils.ScopeSpan Next = SplitText.Count > x + 1 ? SplitText[x + 1] : null;
                    if (Next != null && Next.GetText() == "(" && BasicIdentifiers.TypeModifiers.Contains(CurrentText))
                    {
                        // type(... (eg ref type(foo) bar)
                        NewToken = new Token(TokenType.Identifier, Current);
                    }
                    else
                    {
                        NewToken = new Token(TokenType.Modifier, Current);
                    }
                }
                else if (BasicIdentifiers.AttributesSetNoPrefix.Contains(CurrentText))
                {
                    // An attribute name is a Modifier only directly after an "@" span; the same
                    // word elsewhere is an ordinary Identifier.
                    var Prev = x > 0 ? SplitText[x - 1] : null;
                    if (Prev != null && Prev.GetText() == "@")
                        NewToken = new Token(TokenType.Modifier, Current);
                    else
                        NewToken = new Token(TokenType.Identifier, Current);
                }
                else if (BasicIdentifiers.KeywordsNoModifiersOrTypesSet.Contains(CurrentText))
                {
                    NewToken = new Token(TokenType.Keyword, Current);
                }
                else if (BasicIdentifiers.BasicTypesSet.Contains(CurrentText))
                {
                    // Built-in type names become Identifier tokens, the same as user-defined
                    // names.
                    NewToken = new Token(TokenType.Identifier, Current);
                }
                else if (BasicIdentifiers.SymbolsSets.Contains(CurrentText))
                {
                    NewToken = new Token(TokenType.Symbol, Current);
                }
                else
                {
                    char First = CurrentText.Length > 0 ? CurrentText[0] : '\0';
                    char Second = CurrentText.Length > 1 ? CurrentText[1] : '\0';
                    // A quote, double quote or backquote in the first or second position marks a
                    // literal. This covers plain and character literals as well as prefixed
                    // strings such as r"..." whose span begins at the prefix; "q{" marks a token
                    // string.
                    if (First == '\'' || First == '"' || Second == '\'' || Second == '"' || First == '`' || Second == '`' || (First == 'q' && Second == '{'))
                    {
                        NewToken = new Token(TokenType.StringLiteral, Current);
                    }
                    else if (First == '_' || char.IsLetter(First))
                    {
                        NewToken = new Token(TokenType.Identifier, Current);
                    }
                    else if (char.IsDigit(First))
                    {
                        NewToken = new Token(TokenType.Number, Current);
                    }
                    else
                        if (First == '/')
                            NewToken = new Token(TokenType.Comment, Current);
                        else
                        {
                            NewToken = null;
                        }
                }
                // A span that fits no kind is reported and left out of the token list.
                if (NewToken == null)
                {
                    NotifyError(Current.Start, "The token created from the text '" + Current.GetText() + "' was able to have it's text parsed, but the token itself was not able to be parsed. Internal error.", FilePath, Text);
                    continue;
                }
                Tokens.Add(NewToken);
            }
            // The EndOfFile token is an empty span at the end of the text.
            Tokens.Add(new Token(TokenType.EndOfFile, new PackageUtils.ScopeSpan(Span, Span.End, Span.End)));
            return new TokenStream(Tokens);
        }

        /// <summary>
        /// Start must sit on an opening quote, backquote or '{'. Returns the index of the closing
        /// character, extended by one for a c, w or d suffix, or -1 when none is found. For raw
        /// forms, meaning q, r or x before '"' or '{', and backquotes, escapes are not read and
        /// Start moves back onto the prefix letter.
        /// </summary>
        private unsafe static int GetStringEndPos(string Text, ref int Start)
        {
            fixed (char* TextStart = Text)
            {
                char First = TextStart[Start];
                char Prev = Start > 0 ? TextStart[Start - 1] : '\0';
                // A prefix letter makes the literal raw, so in r"a\b" the backslash is plain text.
                bool IgnoreEscapes = (First == '"' || First == '{') && (Prev == 'q' || Prev == 'r' || Prev == 'x');
                if (!IgnoreEscapes)
                {
                    if (First == '`')
                        IgnoreEscapes = true;
                }
                // '{' is closed by '}', with nested braces counted; every other opener is closed
                // by itself.
                char EscapeChar = First == '{' ? '}' : First;
                string StringEscapeChars = null;
                int OpenBraceCount = 0;
                // short hand string handling, next char is start
                if (Prev == 'q')
                {
                    if (Start >= 2 && char.IsLetterOrDigit(TextStart[Start - 2]))
                    {
                        // the char before the prefix is a letter/number, this isn't short-hand string templating
                        Prev = '\0';
                        IgnoreEscapes = false;
                    }
                }
                // In q"..." strings, an opening bracket sets its partner as the closing delimiter
                // and any other non-letter closes with itself. A letter starts a name delimiter
                // that is read up to the line break.
                if (Prev == 'q' && First == '"')
                {
                    // q"TEST" | q"(TEST(" or ")TEST" | q"/TEST/" | q"{TEST}
                    char Next = TextStart[Start + 1];
                    if (Next == '[')
                        StringEscapeChars = "]";
                    else if (Next == '{')
                        StringEscapeChars = "}";
                    else if (Next == '(')
                        StringEscapeChars = ")";
                    else if (Next == '<')
                        StringEscapeChars = ">";
                    else if (!char.IsLetter(Next))
                        StringEscapeChars = Next.ToString();
                    // Example: q"EOS followed by a line break collects "EOS". Any other character
                    // before the break leaves no delimiter, and the string then ends at the first
                    // '"'.
                    if (StringEscapeChars == null)
                    {
                        // name following
                        for (int x = Start + 1; x < Text.Length; x++)
                        {
                            char Char = TextStart[x];
                            if (char.IsLetterOrDigit(Char) || Char == '_')
                            {
                                StringEscapeChars += Char;
                                continue;
                            }
                            else if (Char == '\r' || Char == '\n')
                                break;
                            StringEscapeChars = null;
                            break;
                        }
                    }
                }
                // Search is taken before Start moves, so scanning begins just after the opener.
                int Search = Start + 1;
                // Steps back onto the prefix letter so the returned span includes q, r or x; a
                // backquote string has no prefix.
                if (IgnoreEscapes && First != '`')
                    Start--;
                int End = -1;
                for (int x = Search; x < Text.Length; x++)
                {
                    char Char = TextStart[x];
                    // Inside a token string each inner '{' must be matched before a '}' counts as
                    // the close: q{a{b}c} ends at its last brace.
                    if (Char == '{' && EscapeChar == '}')
                        OpenBraceCount++;
                    else if (Char == EscapeChar)
                    {
                        if (EscapeChar == '}' && OpenBraceCount > 0)
                            OpenBraceCount--;
                        else
                        {
                            // check if we need to see IF this is actually an escape character.
                            if (!IgnoreEscapes)
                            {
                                // Counts the backslashes directly before the candidate, and an odd
                                // count means it is escaped: a quote after one backslash keeps
                                // scanning, a quote after two closes the string.
                                bool DoubleCheck = true;
                                for (int y = x - 1; y >= 0; y--)
                                {
                                    if (TextStart[y] != '\\')
                                        break;
                                    DoubleCheck = !DoubleCheck;
                                }
                                if (!DoubleCheck)
                                    continue;
                            }
                            else if (StringEscapeChars != null)
                            {
                                // short-hand string, check for the end string
                                int EscapeCharsLength = StringEscapeChars.Length;
                                // The closing '"' counts only when the delimiter text sits right
                                // before it, such as ')' in q"(a)"; the index check keeps
                                // Substring in range.
                                if (x < EscapeCharsLength)
                                    continue;
                                string CurrentText = Text.Substring(x - EscapeCharsLength, EscapeCharsLength);
                                if (CurrentText != StringEscapeChars)
                                    continue;
                            }
                            End = x;
                            break;
                        }
                    }
                }
                // -1 tells CalculateEnd the literal is unterminated.
                if (End == -1)
                    return -1;
                // check if we need to include a string literal suffix (c, w, d)
                if (End < Text.Length - 1)
                {
                    // A c, w or d right after the close belongs to the literal, so "abc"w ends at
                    // the w.
                    var Next = TextStart[End + 1];
                    switch (Next)
                    {
                        case 'd':
                        case 'w':
                        case 'c':
                            End++;
                            break;
                        default:
                            break;
                    }
                }
                return End;
            }
        }

        /// <summary>
        /// Returns the index of the last character of the comment at Start: the line break ending
        /// a // comment, or the closing slash of /* */ and of nesting /+ +/. Returns -1 when it is
        /// not closed.
        /// </summary>
        private static int GetCommentEndPos(string Text, int Start)
        {
            // Text[Start + 1] exists because CalculateEnd calls this only when '/' is followed by
            // '/', '*' or '+'.
            char Kind = Text[Start + 1];
            // CalculateEnd trims trailing whitespace after this, so the line break found here is
            // left out of the token.
            if (Kind == '/')
                return Text.IndexOf('\n', Start + 2);
            if (Kind == '*')
            {
                int Close = Text.IndexOf("*/", Start + 2, StringComparison.Ordinal);
                return Close == -1 ? -1 : Close + 1;
            }
            // /+ +/ comments nest. In "/+ a /+ b +/ c +/" the inner opener raises Depth to 1, the
            // first +/ lowers it to 0, and the second returns. Each matched pair skips its second
            // character, so "/+/" is not read as both an open and a close.
            int Depth = 0;
            // Stopping one short of the end keeps Text[x + 1] in range.
            for (int x = Start + 2; x < Text.Length - 1; x++)
            {
                if (Text[x] == '/' && Text[x + 1] == '+')
                {
                    Depth++;
                    x++;
                }
                else if (Text[x] == '+' && Text[x + 1] == '/')
                {
                    if (Depth == 0)
                        return x + 1;
                    Depth--;
                    x++;
                }
            }
            return -1;
        }

        private static void NotifyError(int Index, string Description, string FilePath, string Text)
        {
            // Reports a one-character span at Index over a new buffer holding the whole text.
            ParsingErrorNotifier.NotifyError(FilePath, new PackageUtils.UntrackedScopeSpan(new PackageUtils.ScopeStringBuffer(Text), Index, Index + 1), Description);
        }

        private unsafe static int CalculateEnd(string Text, int Index, string FilePath, out int Start)
        {
            fixed (char* TextStart = Text)
            {
                char Char = TextStart[Index];
                int End = -1;
                Start = Index;
                if (char.IsWhiteSpace(Char) || Char == '\0')
                {
                    return -2;
                }
                switch (Char)
                {
                    case '$':
                    case '(':
                    case ')':
                    case ',':
                    case ':':
                    case ';':
                    case '?':
                    case '@':
                    case '[':
                    case ']':
                    case '}':
                        // Single-character punctuation always ends one past its own position.
                        End = Index + 1;
                        break;

                    case '{':
                        // token string q{...}
                        {
                            // A '{' right after a q that stands alone starts a token string. After
                            // an identifier ending in q, as in "freq{", the letter before the q
                            // keeps it a plain brace.
                            char BeforeBrace = Index > 0 ? TextStart[Index - 1] : '\0';
                            char BeforePrefix = Index > 1 ? TextStart[Index - 2] : 'q';
                            if (BeforeBrace == 'q' && !char.IsLetterOrDigit(BeforePrefix))
                                goto case '`';
                            End = Index + 1;
                            break;
                        }

                    // q, r or x before '"' or '{' starts a prefixed string: Start moves to the
                    // quote or brace, and GetStringEndPos moves it back onto the prefix. Example:
                    // r"a\b" at 0 gives Start 0 and End 6. Any other next character breaks out
                    // with End still -1, so the letter is scanned below as an identifier.
                    case 'q':
                    case 'r':
                    case 'x':
                        char Prev = Index > 0 ? TextStart[Index - 1] : '\0';
                        char Next = TextStart[Index + 1];
                        if (Next != '"' && Next != '{')
                            break;
                        Start += 1;
                        if (char.IsLetterOrDigit(Prev))
                            break;
                        goto case '`';
                    case '"':
                    case '\'':
                    case '`':
                        {
                            // GetStringEndPos returns the last character's index, so adding one
                            // gives the exclusive end; its -1 becomes 0, is reported here and
                            // leaves End at -1.
                            int StringEnd = GetStringEndPos(Text, ref Start) + 1;
                            if (StringEnd <= 0)
                            {
                                NotifyError(Index, "Did not find terminating character for string or character literal.", FilePath, Text);
                                break;
                            }
                            End = StringEnd;
                            break;
                        }
                    case '&':
                    case '+':
                    case '^':
                    case '-':
                    case '|':
                        {
                            // A doubled character or a following '=' makes a two-character
                            // operator, such as "&&", "+=" or "--".
                            char Compare = TextStart[Index + 1];
                            if (Compare == Char || Compare == '=')
                                End = Index + 2;
                            else
                                End = Index + 1;
                            break;
                        }
                    // match operators
                    case '%':
                    case '*':
                    case '~':
                    case '=':
                        // Only '=' extends these, so "**" scans as two '*' tokens.
                        if (TextStart[Index + 1] == '=')
                            End = Index + 2;
                        else
                            End = Index + 1;
                        break;
                    // decimal ., slices, variadics
                    case '.':
                        {
                            // ".", ".." and "..." are told apart by up to two following dots.
                            char Optional = TextStart[Index + 1];
                            char Optional2 = Index < Text.Length - 2 ? TextStart[Index + 2] : '\0';
                            if (Optional == '.')
                            {
                                if (Optional2 == '.')
                                    End = Index + 3;
                                else
                                    End = Index + 2;
                            }
                            else
                                End = Index + 1;
                            break;
                        }
                    case '/':
                        {
                            char Check = TextStart[Index + 1];
                            // Without a comment opener, '/' is division or "/=".
                            if (Check != '/' && Check != '*' && Check != '+')
                            {
                                if (Check == '=')
                                    End = Index + 2;
                                else
                                    End = Index + 1;
                                break;
                            }
                            // An unclosed // comment runs to the end of the text; an unclosed
                            // block comment is an error.
                            int CommentEnd = GetCommentEndPos(Text, Start) + 1;
                            if (CommentEnd <= 0)
                            {
                                if (Check == '/')
                                    CommentEnd = Text.Length;
                                else
                                {
                                    NotifyError(Index, "Did not find a matching comment close for comment opened by /" + Check + ".", FilePath, Text);
                                    return -1;
                                }
                            }
                            // Trailing whitespace is left out of the token span, including the
                            // line break that ends a // comment.
                            while (CommentEnd > 1 && char.IsWhiteSpace(TextStart[CommentEnd - 1]))
                                CommentEnd--;
                            End = CommentEnd;
                            break;
                        }
                    case '<':
                        {
                            // Covers <, <=, <<, <>, <<= and <>=.
                            Next = TextStart[Index + 1];
                            if (Next == '<' || Next == '>')
                            {
                                char Third = Index >= Text.Length - 2 ? '\0' : TextStart[Index + 2];
                                if (Third == '=')
                                    End = Index + 3;
                                else
                                    End = Index + 2;
                            }
                            else if (Next == '=')
                                End = Index + 2;
                            else
                                End = Index + 1;
                            break;
                        }
                    case '>':
                        // shifts and comparisons
                        {
                            // Covers >, >=, >>, >>=, >>> and >>>=.
                            char GT = TextStart[Index + 1];
                            if (GT == '>')
                            {
                                char EQ = Index >= Text.Length - 2 ? '\0' : TextStart[Index + 2];
                                if (EQ == '=')
                                    End = Index + 3;
                                else if (EQ == '>')
                                {
                                    char V = Index >= Text.Length - 3 ? '\0' : TextStart[Index + 3];
                                    if (V == '=')
                                        End = Index + 4;
                                    else
                                        End = Index + 3;
                                }
                                else
                                    End = Index + 2;
                            }
                            else if (GT == '=')
                                End = Index + 2;
                            else
                                End = Index + 1;
                            break;
                        }
                    case '!':
                        {
                            // Covers !, !=, !<, !>, !<=, !>=, !<> and !<>=.
                            char NTI = TextStart[Index + 1];
                            if (NTI == '>' || NTI == '<')
                            {
                                // !>=, !>, !<>, !<>=
                                char NLIT = Index >= Text.Length - 2 ? '\0' : TextStart[Index + 2];
                                if (NTI == '<' && NLIT == '>')
                                {
                                    char V = Index >= Text.Length - 3 ? '\0' : TextStart[Index + 3];
                                    if (V == '=')
                                        End = Index + 4;
                                    else
                                        End = Index + 3;
                                }
                                else if (NLIT == '=')
                                    End = Index + 3;
                                else
                                    End = Index + 2;
                            }
                            else if (NTI == '=')
                                End = Index + 2;
                            else
                                End = Index + 1;
                            break;
                        }
                }

                // stuff that can't be handled in an inline switch statement

                if (End == -1)
                {
                    // identifiers and keywords
                    if (Char == '_' || char.IsLetter(Char))
                    {
                        // match until not word
                        for (int x = Index; x < Text.Length; x++)
                        {
                            Char = TextStart[x];
                            if (char.IsLetterOrDigit(Char) || Char == '_')
                                continue;
                            End = x;
                            break;
                        }
                        // A word runs over letters, digits and underscores; when the text ends
                        // mid-word, Text.Length is the end.
                        if (End == -1)
                            End = Text.Length;
                    }
                }
                // same goes for integers
                if (End == -1 && char.IsDigit(Char))
                {
                    // A 0x prefix lets the hex digits A to F through. It also stops a '+' or '-'
                    // after E from counting as an exponent sign, because E is a digit there.
                    // Example: "0x1E-5" ends after the E, while "1e-5" is a single number.
                    bool InHex = Char == '0' && char.ToUpper(TextStart[Index + 1]) == 'X';
                    for (int x = Index; x < Text.Length; x++)
                    {
                        Char = TextStart[x];
                        // Takes a sign only after an exponent letter, as in 1e-5, and a dot only
                        // when no second dot follows, so "1-2" and "0..$" are not one number.
                        if (char.IsDigit(Char) || Char == '_' || (Char == '.' && TextStart[x + 1] != '.') || Char == 'i' ||
                            Char == 'p' || Char == 'P' || Char == 'e' || Char == 'E' || Char == 'f'
                            || Char == 'u' || Char == 'U' || Char == 'F' || Char == 'L' || Char == 'l'
                            || (Char == 'x' || Char == 'X')
                            || Char == 'b' || Char == 'B'
                            || ((Char == '+' || Char == '-') && (char.ToUpper(TextStart[x - 1]) == 'P' || (!InHex && char.ToUpper(TextStart[x - 1]) == 'E'))))
                            continue;
                        if (InHex && char.ToUpper(Char) >= 'A' && char.ToUpper(Char) <= 'F')
                            continue;
                        End = x;
                        break;
                    }
                    if (End == -1)
                        End = Text.Length;
                }
                return End;
            }
        }

        private static IList<PackageUtils.ScopeSpan> Split(string Text, string FilePath, PackageUtils.ScopeSpan MainSpan)
        {
            // The list is per thread and cleared here, so what this returns is valid only until
            // the next Split on the same thread.
            List<PackageUtils.ScopeSpan> SpansList = CachedScopeList.Value;
            SpansList.Clear();
            for (int x = 0; x < Text.Length; x++)
            {
                int Start;
                int End = CalculateEnd(Text, x, FilePath, out Start);
                // -2 means whitespace or '\0', so there is nothing to add.
                if (End == -2)
                    continue;
                if (End == -1)
                {
                    // After an error, scanning moves on by one character and resumes just after
                    // the bad position.
                    string SubString = Text.Substring(x, Math.Min(Text.Length - x - 1, 10));
                    NotifyError(x, "Unable to calculate end position of character. Next (up to) 10 characters: \"" + SubString + "\".", FilePath, Text);
                    continue;
                }
                // Setting x to End - 1 lets the loop's x++ land on the first character after the
                // token. Example: "a+=1" yields the spans "a", "+=" and "1".
                x = End - 1;
                PackageUtils.ScopeSpan NewSpan = new PackageUtils.ScopeSpan(MainSpan, Start, End);
                SpansList.Add(NewSpan);
            }
            return SpansList;
        }

        /// <summary>
        /// Each thread gets its own list, created with room for 16384 spans, so concurrent scans on
        /// different threads do not share one.
        /// </summary>
        private static ThreadLocal<List<PackageUtils.ScopeSpan>> CachedScopeList = new ThreadLocal<List<PackageUtils.ScopeSpan>>(() => new List<PackageUtils.ScopeSpan>(16 * 1024));
    }
}
