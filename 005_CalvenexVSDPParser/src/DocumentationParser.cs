/*
 * Turns a documentation comment into a tree of Documentation objects. Parse wraps the text in a
 * span and passes it to ParseInternal. ParseInternal gets trimmed, non-blank lines from GetLines
 * and sorts each one into description text or a header, either "name:" for a nested section or
 * "name = text" for a single entry. Each section's span is cut out of the parent span and parsed
 * again by ParseInternal with the parent as owner, which is how nesting is built. Line positions
 * are measured on trimmed text, so every span adds back the count of skipped leading whitespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PackageUtils;
using Microsoft.VisualStudio.Text;
using VSDP.Common;

namespace Calvenex.VSDP.Parser
{
    public static class DocumentationParser
    {
        /// <summary>
        /// With no owner the root is named "Summary", so a header on its first line opens a section
        /// instead of naming the root.
        /// </summary>
        public static Documentation Parse(string DocumentationText)
        {
            return ParseInternal(PackageUtils.ScopeSpan.FromText(DocumentationText), null);
        }

        /// <summary>
        /// Cuts the text at each '\r' or '\n' and at its last character. Each piece's Text includes
        /// the break character, and Location starts at the piece's first character. Example:
        /// "a:\r\nb" gives "a:\r" at 0 and "b" at 4. An empty string gives an empty array.
        /// </summary>
        private unsafe static DocumentationParser.TextLocation[] CalculateSplitLines(string Text)
        {
            List<TextLocation> Strings = new List<TextLocation>();
            int LastStart = 0;
            fixed (char* TextC = Text)
            {
                for (int x = 0; x < Text.Length; x++)
                {
                    char Char = TextC[x];
                    if (Char == '\r' || Char == '\n' || x == Text.Length - 1)
                    {
                        string Line = Text.Substring(LastStart, x - LastStart + 1);
                        var Location = new TextLocation { Location = new Span(LastStart, x - LastStart), Text = Line };
                        // A "\r\n" pair leaves a second piece holding only "\n"; this check drops
                        // it along with blank lines.
                        if (!string.IsNullOrWhiteSpace(Line))
                            Strings.Add(Location);
                        LastStart = x + 1;
                    }
                }
            }
            return Strings.ToArray();
        }

        /// <summary>
        /// Sets how ParseInternal joins description lines: a line break when true (the default
        /// given here), otherwise one space.
        /// </summary>
        static VSDPOptions.OptionWrapper<bool> KeepLineBreaks = VSDPOptions.CreateWrapper<bool>("KeepLineBreaks", true);

        private static TextLocation[] GetLines(string Text)
        {
            // Trimming here shifts every Location by the count of leading whitespace;
            // ParseInternal measures that count as FirstNonWhiteSpace and adds it back.
            Text = Text.Trim();
            var Lines = CalculateSplitLines(Text);
            for (int x = 0; x < Lines.Length; x++)
            {
                // Trim drops the break character kept by CalculateSplitLines and any indentation;
                // only Text changes, so Location still points at the raw line start.
                var Line = Lines[x].Text.Trim();
                int Location = 0;
                for (; Location < Line.Length; Location++)
                {
                    if (!char.IsWhiteSpace(Line[Location]))
                        break;
                }
                Lines[x].Text = Line.Substring(Location);
            }
            return Lines;
        }

        /// <summary>
        /// State of ParseInternal's line loop: None while lines are description, Scope while a
        /// "name:" section is open, Value while a "name = text" entry is open.
        /// </summary>
        private enum OpenType
        {
            None, Value, Scope
        }

        private struct TextLocation
        {
            public string Text;
            public Span Location;
        }

        /// <summary>
        /// Lines before the first header become the description Text, and each header starts a
        /// child span that runs to the header that closes it or to the end of DocSpan. With an
        /// Owner, a first line "name:" names this node, and a first line "name = text" returns a
        /// leaf at once. Children are parsed after this node is built, because they take it as
        /// their owner.
        /// </summary>
        private static Documentation ParseInternal(ScopeSpan DocSpan, Documentation Owner)
        {
            string CommentText = DocSpan.GetText();
            var Lines = GetLines(CommentText);
            int FirstNonWhiteSpace = 0;
            for (; FirstNonWhiteSpace < CommentText.Length; FirstNonWhiteSpace++)
            {
                if (!char.IsWhiteSpace(CommentText[FirstNonWhiteSpace]))
                    break;
            }
            string Text = "";
            string Name = Owner != null ? null : "Summary";
            List<ScopeSpan> CommentChildren = new List<ScopeSpan>();
            ScopeSpan CommentSpan = null;
            int ScopeStart = -1;
            OpenType Type = OpenType.None;
            int Offset = 0;
            // The root measures against its own span, a child against a span over its owner's
            // FullText; that text goes into each Documentation built here.
            ScopeSpan BaseLocation = Owner == null ? DocSpan : ScopeSpan.FromText(Owner.FullText);
            for (int x = 0; x < Lines.Length; x++)
            {
                var Location = Lines[x].Location;
                var Line = Lines[x].Text;
                int ColonLocation = Line.IndexOf(':');
                int SpaceLocation = Line.IndexOf(' ');
                int EqualsLocation = Line.IndexOf('=');
                // check if at element scope start, // description:                          // value = description
                int SpacePlusEqualsLocation;
                if (SpaceLocation != -1)
                {
                    SpacePlusEqualsLocation = SpaceLocation;
                    for (; SpacePlusEqualsLocation < Line.Length; SpacePlusEqualsLocation++)
                    {
                        if (!char.IsWhiteSpace(Line[SpacePlusEqualsLocation])
                            && Line[SpacePlusEqualsLocation] != '=')
                            break;
                    }
                }
                else
                    SpacePlusEqualsLocation = -1;
                // A header has its ':' before its first space, or its '=' before the first
                // character after that space that is neither whitespace nor '='. Example: in
                // "count = items" the space is at 5, '=' at 6 and 'i' at 8, so it is a header;
                // "see note: here" has its colon after a space and stays text.
                bool IsScopeOpenStart = ((ColonLocation < SpaceLocation || SpaceLocation == -1) && ColonLocation != -1)
                    || ((EqualsLocation < SpacePlusEqualsLocation || SpacePlusEqualsLocation == -1) && EqualsLocation != -1);
                // The colon must come ahead of any '=': "a: b = c" opens a Scope, while "a = b: c"
                // opens a Value.
                bool IsScopeColonStart = IsScopeOpenStart && (ColonLocation < EqualsLocation || EqualsLocation == -1) && ColonLocation != -1;
                if (IsScopeOpenStart && CommentSpan == null)
                {
                    // Set once, at the first header: the description runs from the first
                    // non-whitespace character to just before that line. Math.Max stops the end
                    // from falling before the start when the header is on the first line.
                    CommentSpan = new ScopeSpan(DocSpan, DocSpan.Start + FirstNonWhiteSpace, Math.Max(DocSpan.Start + FirstNonWhiteSpace, (DocSpan.Start + FirstNonWhiteSpace) + Location.Start - 1));
                }
                if (Type == OpenType.None && IsScopeOpenStart)
                {
                    // initial type { value: | value = }
                    ScopeStart = Location.Start;
                    Type = IsScopeColonStart ? OpenType.Scope : OpenType.Value;
                    if (x == 0 && Name == null)
                    {
                        if (IsScopeColonStart)
                        {
                            ScopeStart = -1;
                            Type = OpenType.None;
                            Name = Line.Substring(0, ColonLocation).Trim();
                            Lines[x].Text = Line.Substring(ColonLocation + 1);
                            if (string.IsNullOrWhiteSpace(Lines[x].Text))
                                continue;
                            else
                            {
                                // Location.Start still points at the line start, so the width of
                                // the "name:" prefix is kept; any section opened by the remainder
                                // then starts after the colon.
                                Offset = ColonLocation + 1;
                                // process the remainder of this line again
                                x--;
                                continue;
                            }
                        }
                        else
                        {
                            // A leaf: the trimmed text after '=' is the description, the trimmed
                            // text before it is the name, and later lines are not read.
                            return new Documentation(DocSpan.GetText(), Line.Substring(EqualsLocation + 1).Trim(), Line.Substring(0, EqualsLocation).Trim(), Owner, BaseLocation.GetText());
                        }
                    }
                }
                else if (Type != OpenType.None)
                {
                    if (IsScopeOpenStart)
                    {
                        // A colon header always closes the open section, but "name = text" closes
                        // only an open Value entry. Such lines inside a "Params:" section
                        // therefore stay in its span and become its children when that span is
                        // parsed.
                        if (IsScopeColonStart || Type == OpenType.Value)
                        {
                            // The closed span runs from the section start, past any name prefix
                            // through Offset, to the character before this line, shifted into
                            // DocSpan coordinates.
                            var NewSpan = new ScopeSpan(DocSpan, DocSpan.Start + FirstNonWhiteSpace + ScopeStart + Offset, (DocSpan.Start + FirstNonWhiteSpace) + Location.Start - 1);
                            CommentChildren.Add(NewSpan);
                            ScopeStart = Location.Start;
                            Type = IsScopeColonStart ? OpenType.Scope : OpenType.Value;
                            Offset = 0;
                        }
                        // close current scope, start new scope
                    }
                }
                if (Type == OpenType.None)
                {
                    // The leading separator added here is removed by the Trim when Doc is built.
                    Text = Text + (KeepLineBreaks.Value ? "\r\n" : " ") + RemoveEscapes(Line).Trim();
                    // A name line's text after the colon opened no section, so later lines keep their own positions.
                    Offset = 0;
                    // append to docline
                }
            }
            // With no header, the description runs from the first non-whitespace character to the
            // end of DocSpan.
            if (CommentSpan == null)
                CommentSpan = new ScopeSpan(DocSpan, (DocSpan.Start + FirstNonWhiteSpace), DocSpan.End);
            Documentation Doc = new Documentation(CommentSpan.GetText(), Text.Trim(), Name, Owner, BaseLocation.GetText());
            if (ScopeStart != -1)
            {
                // The last open section has no closing header, so it extends to the end of
                // DocSpan.
                ScopeSpan NewSpan = new ScopeSpan(DocSpan, ScopeStart + DocSpan.Start + Offset + FirstNonWhiteSpace, DocSpan.End);
                CommentChildren.Add(NewSpan);
                // close scope
            }
            for (int x = 0; x < CommentChildren.Count; x++)
            {
                ScopeSpan Child = CommentChildren[x];
                var ChildDoc = ParseInternal(Child, Doc);
                // Unnamed results are dropped, and a name already reported by
                // Doc.Children.Contains is not added again, so the first section with a name is
                // the one kept.
                if (ChildDoc.Name != null && !Doc.Children.Contains(ChildDoc.Name))
                    Doc.Children.Add(ChildDoc);
            }
            return Doc;
        }

        private static string RemoveEscapes(string Text)
        {
            // &amp; is replaced last, so an entity is decoded once only: "&amp;lt;" becomes
            // "&lt;", not "<".
            return Text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
        }
    }
}
