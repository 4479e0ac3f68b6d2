/*
 * Highlights the brace at or just before the caret together with its matching brace. Caret moves,
 * and layout changes that bring a new snapshot, record the caret point in this buffer. They then
 * raise TagsChanged over the whole buffer. The editor responds by calling GetTags, which finds the
 * brace and its match in the full snapshot text and returns two marker tags.
 */
using System;
using System.Collections.Generic;
using Calvenex.VSDP.Parser;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;


namespace Calvenex.VSDP.EditorExtensions
{
	class BraceMatcherTagger : ITagger<TextMarkerTag>
	{
		public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
		ITextView View;
		ITextBuffer Buffer;
		Module Module;
		/// <summary>
		/// Caret point in this buffer, or null when the caret could not be mapped into it; GetTags
		/// yields nothing while it is null.
		/// </summary>
		SnapshotPoint? CurrentCharacter = null;

		public BraceMatcherTagger(ITextView View, ITextBuffer Buffer)
		{
			this.View=View;
			this.Buffer=Buffer;
			View.LayoutChanged+=this.View_LayoutChanged;
			View.Caret.PositionChanged+=this.Caret_PositionChanged;
			Module=FileScopeManager.GetScope(Buffer.GetFilePath(), ParseStyle.Full);

		}
		private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
		{
			UpdateCaret(e.NewPosition);
		}

		private void View_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			/// If a new snapshot wasn't generated, then skip this layout
			if (e.NewSnapshot != e.OldSnapshot)
			{
				UpdateCaret(View.Caret.Position);
			}
		}
		void UpdateCaret(CaretPosition caretPosition)
		{
			// GetPoint returns null when the caret's position does not map into this buffer; the
			// field is then cleared and no refresh is raised.
			CurrentCharacter=caretPosition.Point.GetPoint(Buffer, caretPosition.Affinity);

			if (!CurrentCharacter.HasValue)
				return;
			// The refresh covers the whole snapshot because the old highlight and the new one may
			// lie anywhere in the text.
			if (this.TagsChanged != null)
				this.TagsChanged(this, new SnapshotSpanEventArgs(new SnapshotSpan(Buffer.CurrentSnapshot, 0, Buffer.CurrentSnapshot.Length)));
		}


		public IEnumerable<ITagSpan<TextMarkerTag>> GetTags(NormalizedSnapshotSpanCollection spans)
		{
			if (spans == null||spans.Count==0||!this.CurrentCharacter.HasValue)
				yield break;
			// A caret at the very end of the text has no character to read.
			if (this.CurrentCharacter.Value.Position >= this.CurrentCharacter.Value.Snapshot.Length)
				yield break;
			SnapshotPoint Point = this.CurrentCharacter.Value;

			// The caret may have been recorded on an older snapshot, so it is moved to the
			// snapshot being tagged before any character is read.
			if (this.CurrentCharacter.Value.Snapshot != spans[0].Snapshot)
				Point=Point.TranslateTo(spans[0].Snapshot, PointTrackingMode.Positive);
			// Off a brace, look one character back, so a caret just after a brace still matches:
			// in "(a);" a caret at 3 sits on ';' and steps back to the ')' at 2.
			if (!ParseHelper.IsBrace(Point.GetChar()) && Point.Position > 0)
				Point-=1;
			if (!ParseHelper.IsBrace(Point.GetChar()))
				yield break;
			var Prefix = ParseHelper.GetMatchingDelimiter(Point.GetChar());
		  // Searches the full snapshot text from the brace position; a result of -1 means no match
		  // was found and no tags are produced.
		  int Index = ParseHelper.GetMatchingBrace(Point.Snapshot.GetText(), Point.Position);
			if (Index == -1)
				yield break;
			// One single-character tag goes on the match and one on the brace itself, both using
			// the "blue" marker type.
			yield return new TagSpan<TextMarkerTag>(new SnapshotSpan(Point.Snapshot, Index, 1),new TextMarkerTag("blue"));
			yield return new TagSpan<TextMarkerTag>(new SnapshotSpan(Point.Snapshot, Point.Position, 1),new TextMarkerTag("blue"));
		}
	}
}
