using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
	/// <summary>
	/// Text-based re-indenter that counts tabs from the last character of each line.
	/// </summary>
	public static class CodeOrganizer
	{
		/// <summary>
		/// Leading tabs and spaces of a line, counted separately.
		/// </summary>
		public struct IndentLevel
		{
			internal int Spaces;
			internal int Tabs;
		}

		enum IndentReason
		{
			None = 0,
			NewScope = 1,
			CloseScope = 2,
			UnfinishedStatement = 3,
			CompleteStatement = 4
		}

		const int TabSpaceCount = 4;

		/// <summary>
		/// Rebuilds every line between the two lines from the first line's indent and replaces the
		/// whole range in one edit; the first line's text is kept as is.
		/// </summary>
		public static void IndentBlock(ITextSnapshotLine StartLine, ITextSnapshotLine EndLine)
		{
			int StartLineNumber = StartLine.LineNumber;
			int EndLineNumber = EndLine.LineNumber;

			// A single-line range is left untouched.
			if (StartLineNumber == EndLineNumber)
				return;

			ITextSnapshot Buffer = StartLine.Snapshot;

			IndentLevel Level = GetLineIndentCount(StartLine);

			// Lines are joined with "\r\n" whatever line breaks the buffer uses.
			string IndentedText = StartLine.GetText();
			int SemiColonsInARow = 0;

			// Go through each line from Start to end, and properly indent them.
			for (int i = StartLineNumber; i <= EndLineNumber; i++)
			{
				var Line = Buffer.GetLineFromLineNumber(i);

				// Don't touch our line that's already done..
				if (i != StartLineNumber)
				{
					string Text = Line.GetText().TrimStart('\t', ' ');
					var Start = Line.Start;
					int StartPosition = Start.Position;
					var End = Line.End;
					int EndPosition = End.Position;

					// Next, we should insert/replace whitespace on this line with matching whitespace
					// if it's incorrect, then insert the text into our new IndentedText
					int DesiredTabCount = Level.Tabs;
					int DesiredSpaceCount = Level.Spaces;

					if (DesiredTabCount > 0 && !string.IsNullOrWhiteSpace(Text))
					{
						// Lines starting with a brace or colon sit one level out from their
						// contents.
						if (Text[0] == '{' || Text[0] == '}' || Text[0] == ':')
							--DesiredTabCount;
					}

					string IndentedLine = new string('\t', DesiredTabCount) + new string(' ', DesiredSpaceCount) + Text;
					IndentedText += "\r\n" + IndentedLine;
				}

				// Now, we need to increase/decrease our desired char count.
				IndentReason Reason = GetIndentAdjustment(Line.GetText().Trim());

				switch (Reason)
				{
					case IndentReason.CloseScope:
						// The first line's indent already stands out for its own closing brace, and
						// no level goes below none.
						if (i != StartLineNumber && Level.Tabs > 0)
							--Level.Tabs;
						break;

					case IndentReason.CompleteStatement:
						// A statement spread across lines indents each continuation by one; the
						// closing semicolon takes all those levels back.
						Level.Tabs -= SemiColonsInARow;
						SemiColonsInARow = 0;
						break;

					case IndentReason.NewScope:
						// A scope opened below an unfinished line, as "void f()" then "{", takes
						// back that line's continuation levels first.
						Level.Tabs -= SemiColonsInARow;
						SemiColonsInARow = 0;
						++Level.Tabs;
						break;

					case IndentReason.UnfinishedStatement:
						// Example: "int x =", then "5;" gives one extra tab on "5;" and returns to
						// the base level afterwards.
						++SemiColonsInARow;
						++Level.Tabs;
						break;

					default:
						// Unreachable for the values GetIndentAdjustment returns.
						throw new ArgumentException("Reason was an unknown IndentReason.");

					case IndentReason.None:
						break;
				}
			}

			Buffer.TextBuffer.Replace(new Span(StartLine.Start.Position, EndLine.End.Position - StartLine.Start.Position), IndentedText);
		}

		/// <summary>
		/// Re-indents from an opening brace or colon to its matching brace, or from a closing brace
		/// back to its opener.
		/// </summary>
		public static void IndentBlock(SnapshotPoint Point)
		{
			char Char = Point.GetChar();
			if (Char != '}' && Char != '{' && Char != ':')
				throw new ArgumentException("The character at the specified point was not a scope close.");

			ITextSnapshot Buffer = Point.Snapshot;

			// For ':' the end is also found through GetMatchingBrace.
			int StartPosition = Char == '{' || Char == ':' ? Point.Position : ParseHelper.GetMatchingBrace(Point.Snapshot.GetText(), Point.Position);
			int EndPosition = Char == '}' ? Point.Position : ParseHelper.GetMatchingBrace(Point.Snapshot.GetText(), Point.Position);
			// An unmatched brace has no block to indent.
			if (StartPosition == -1 || EndPosition == -1)
				return;

			ITextSnapshotLine StartLine = new global::Microsoft.VisualStudio.Text.SnapshotPoint(Buffer, StartPosition).GetContainingLine();
			ITextSnapshotLine EndLine = new global::Microsoft.VisualStudio.Text.SnapshotPoint(Buffer, EndPosition).GetContainingLine();

			IndentBlock(StartLine, EndLine);
		}

		#region Utilities

		// Returns the kind of scope adjustment this line will offer to IndentBlock.
		static IndentReason GetIndentAdjustment(string LineText)
		{
			// blank LineText is the largest offender, so consider it first. (empty strings are the same as no indent adjustment)
			if (string.IsNullOrWhiteSpace(LineText))
				return IndentReason.None;

			char Last = LineText[LineText.Length - 1];

			if (Last == ';')
				return IndentReason.CompleteStatement;

			// A comment line neither opens a scope nor leaves a statement unfinished.
			if (LineText.StartsWith("//") || LineText.StartsWith("/*") || LineText.StartsWith("/+") || LineText.StartsWith("*") || LineText.StartsWith("+"))
				return IndentReason.None;

			if (Last == '{' || Last == ':')
				return IndentReason.NewScope;

			if (Last == '}')
				return IndentReason.CloseScope;

			// Any other final character means the statement continues on the next line.
			return IndentReason.UnfinishedStatement;
		}

		/// <summary>
		/// Counting stops at the first non-whitespace character; other whitespace such as a form
		/// feed is passed over without being counted.
		/// </summary>
		public static IndentLevel GetLineIndentCount(ITextSnapshotLine Line)
		{
			IndentLevel Level = new IndentLevel();
			var Text = Line.GetText();

			for (int i = 0; i < Text.Length; i++)
			{
				char Char = Text[i];

				if (char.IsWhiteSpace(Char) == false)
					break;

				if (Char == '\t')
					Level.Tabs++;
				else if (Char == ' ')
					Level.Spaces++;
				else if (Char == '\r' || Char == '\n')
					break;
			}

			return Level;
		}

		public static void IndentFile(ITextView View)
		{
			ITextBuffer Buffer = View.TextBuffer;
			ITextSnapshot Snapshot = Buffer.CurrentSnapshot;

			ITextSnapshotLine Start = Snapshot.GetLineFromLineNumber(0);
			// The last line is always present, so a one-line file reaches IndentBlock with equal
			// lines and is left unchanged.
			ITextSnapshotLine End = Snapshot.GetLineFromLineNumber(Buffer.CurrentSnapshot.LineCount - 1);

			IndentBlock(Start, End);
		}

		public static void IndentLine(SnapshotPoint Pos)
		{
			ITextSnapshotLine Line = Pos.GetContainingLine();
			// The first line has no line above it to take its indent from.
			if (Line.LineNumber == 0)
				return;

			// We do previous ->>> to this line 
			// That is so that we have context
			ITextSnapshotLine FirstLine = Pos.Snapshot.GetLineFromLineNumber(Line.LineNumber - 1);
			IndentBlock(FirstLine, Line);
		}

		#endregion Utilities
	}
}
