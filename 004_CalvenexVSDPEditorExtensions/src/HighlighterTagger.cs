/*
 * Highlights every whole-word, case-sensitive occurrence of the identifier at the caret or just
 * before it. Two events run UpdateAtCaret: a caret move, and a layout change that brings a new
 * snapshot. UpdateAtCaret searches the whole buffer, stores the matches in WordSpans and raises
 * TagsChanged for the entire snapshot. GetTags then returns the stored matches that overlap the
 * requested spans, translating them first when the editor asks about a newer snapshot.
 * HighlightedWordFormatDefinition supplies the colours for the HighlightedWord marker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Media;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace Calvenex.VSDP.EditorExtensions
{
    /// <summary>
    /// Tags every occurrence of the word under the caret (whole words, matching case); the tags
    /// follow the caret and each new snapshot of the view.
    /// </summary>
    public class HighlighterTagger : ITagger<HighlighterTag>
    {
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
        private readonly ITextView View;
        private readonly ITextBuffer SourceBuffer;
        private readonly ITextSearchService TextSearchService;
        private readonly ITextStructureNavigator TextStructureNavigator;
        /// <summary>
        /// Replaced as a whole on each update rather than edited in place; empty means nothing is
        /// highlighted.
        /// </summary>
        private NormalizedSnapshotSpanCollection WordSpans;

        public HighlighterTagger(ITextView View, ITextBuffer SourceBuffer, ITextSearchService TextSearchService, ITextStructureNavigator TextStructureNavigator)
        {
            this.View = View;
            this.SourceBuffer = SourceBuffer;
            this.TextSearchService = TextSearchService;
            this.TextStructureNavigator = TextStructureNavigator;
            WordSpans = new NormalizedSnapshotSpanCollection();
            View.Caret.PositionChanged += Caret_PositionChanged;
            View.LayoutChanged += View_LayoutChanged;
        }

        private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            UpdateAtCaret(e.NewPosition);
        }

        private void View_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // Layout changes that keep the same snapshot, such as scrolling or resizing, are
            // skipped, because the text and therefore the matches are unchanged.
            if (e.NewSnapshot != e.OldSnapshot)
                UpdateAtCaret(View.Caret.Position);
        }

        private void UpdateAtCaret(CaretPosition Caret)
        {
            // Has no value when the caret cannot be mapped into SourceBuffer; the code then stores
            // an empty set, which clears all highlights.
            var Point = Caret.Point.GetPoint(SourceBuffer, Caret.Affinity);
            var Spans = new NormalizedSnapshotSpanCollection();
            if (Point.HasValue)
            {
                // A caret just after a word, as in "foo|", still names that word.
                var Word = TextStructureNavigator.GetExtentOfWord(Point.Value);
                // The Position > 0 test keeps Point - 1 from going before the start of the buffer.
                if (!IsWord(Word) && Point.Value.Position > 0)
                    Word = TextStructureNavigator.GetExtentOfWord(Point.Value - 1);
                if (IsWord(Word))
                {
                    // MatchCase and WholeWord mean that with the caret on "foo", neither "Foo" nor
                    // "food" is tagged.
                    var Find = new FindData(Word.Span.GetText(), Word.Span.Snapshot, FindOptions.MatchCase | FindOptions.WholeWord, TextStructureNavigator);
                    Spans = new NormalizedSnapshotSpanCollection(TextSearchService.FindAll(Find));
                }
            }
            WordSpans = Spans;
            var Snapshot = SourceBuffer.CurrentSnapshot;
            if (TagsChanged != null)
                TagsChanged(this, new SnapshotSpanEventArgs(new SnapshotSpan(Snapshot, 0, Snapshot.Length)));
        }

        private static bool IsWord(TextExtent Word)
        {
            // Insignificant extents are whitespace. The first-character test also rejects
            // punctuation and operators such as "+" or "(", so only identifiers and numbers start
            // a search.
            if (!Word.IsSignificant || Word.Span.Length == 0)
                return false;
            char First = Word.Span.Start.GetChar();
            return char.IsLetterOrDigit(First) || First == '_';
        }

        public IEnumerable<ITagSpan<HighlighterTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // A local copy of the field keeps one set of matches for the whole enumeration, even
            // if an update replaces WordSpans midway.
            var Words = WordSpans;
            if (spans.Count == 0 || Words.Count == 0)
                yield break;
            // Words found on an older snapshot are moved to the one asked about.
            if (Words[0].Snapshot != spans[0].Snapshot)
                Words = new NormalizedSnapshotSpanCollection(Words.Select(w => w.TranslateTo(spans[0].Snapshot, SpanTrackingMode.EdgeExclusive)));
            // Overlap returns the parts of the matches that lie within the requested spans, and
            // each part gets one tag.
            foreach (var Word in NormalizedSnapshotSpanCollection.Overlap(spans, Words))
                yield return new TagSpan<HighlighterTag>(Word, new HighlighterTag());
        }
    }

    /// <summary>
    /// The "HighlightedWord" marker that HighlighterTag names: a light fill with a border.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("HighlightedWord")]
    [UserVisible(true)]
    public class HighlightedWordFormatDefinition : MarkerFormatDefinition
    {
        public HighlightedWordFormatDefinition()
        {
            // Where markers overlap, this ZOrder decides whether this one is drawn above or below
            // the others.
            this.BackgroundColor = Colors.LightBlue;
            this.ForegroundColor = Colors.DarkBlue;
            this.DisplayName = "VSDP Highlighted Word"; //this human readable name shows up in the Fonts and Colors options dialog
            this.ZOrder = 5;
        }
    }
}
