/*
 * Supplies outlining regions for VSDP text. It takes the buffer parser's tags, keeps only scope
 * tokens, and turns each scope that spans more than three lines into a collapsible region. Each
 * region runs from the start of the scope's first line to the end of its last line and is labelled
 * with the scope statement's text. When the parser reports a reparse, TagsChanged is raised over
 * the whole text. Buffer.Changed keeps Snapshot pointing at the latest version.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using PackageUtils;
using System.Windows.Controls;
using System.Windows;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Language.StandardClassification;
using Calvenex.VSDP.Parser;
using Microsoft.VisualStudio;

#endregion

namespace Calvenex.VSDP.EditorExtensions
{
    internal sealed class RegionTagger : ITagger<IOutliningRegionTag>
    {
        private ITextBuffer Buffer;

        private ITextSnapshot Snapshot;

        private Parser Parser;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public RegionTagger(ITextBuffer Buffer)
        {
            this.Buffer = Buffer;
            this.Snapshot = Buffer.CurrentSnapshot;

            Buffer.Changed += Buffer_Changed;

            // The parser may be absent. In that case no reparse events arrive, and GetTags ends up
            // in its catch block with an empty list.
            this.Parser = ParseManager.GetParser(Buffer);

            if (Parser != null)
            {
                this.Parser.ScopeReparsed += Parser_ScopeReparsed;
            }
        }

        /// <summary>
        /// A reparse can move, add or drop any scope, so the regions of the whole text are
        /// announced again.
        /// </summary>
        private void Parser_ScopeReparsed(IScope obj)
        {
            var NewSnapshot = Buffer.CurrentSnapshot;
            if (TagsChanged != null)
                TagsChanged(this, new SnapshotSpanEventArgs(new SnapshotSpan(NewSnapshot, 0, NewSnapshot.Length)));
        }

        private void Buffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            this.Snapshot = e.After;
        }

        public IEnumerable<ITagSpan<IOutliningRegionTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            var Tags = new List<ITagSpan<IOutliningRegionTag>>();

            try
            {
                if (spans == null || spans.Count == 0)
                    return Tags;

                var NewSnapshot = Snapshot.TextBuffer.CurrentSnapshot;

                // A single span runs from the first requested span to the last and is moved to the
                // current snapshot; each scope is tested against it.
                var NewSpan = new SnapshotSpan(spans[0].Start, spans.Last().End).TranslateTo(NewSnapshot, SpanTrackingMode.EdgeExclusive);

                var PreTags = Parser.GetTags(spans);

                foreach (var Tag in PreTags)
                {
                    var PTag = Tag.Tag;

                    if (PTag.TokenType != TokenType.Scope)
                        continue;

                    var PScope = PTag.Scope;

                    // A scope's full span is mapped into the current snapshot, so positions match
                    // the text being shown.
                    var ScopeSpan = PScope.GetFullSpan().ToSnapshot(NewSpan.Snapshot);

                    // A scope that only partly overlaps the requested range still counts. This way
                    // a region whose start lies above the visible lines is still reported.
                    if (NewSpan.Contains(ScopeSpan) || NewSpan.IntersectsWith(ScopeSpan))
                    {
                        var StartLine = NewSnapshot.GetLineFromPosition(ScopeSpan.Start);

                        var End = new SnapshotPoint(NewSpan.Snapshot, ScopeSpan.End);

                        while (End.Position < NewSpan.Snapshot.Length - 1 && End.GetChar() != '}')
                            End += 1;

                        if (End.Position == 0)
                            continue;
                        End = End - 1;

                        var EndLine = NewSnapshot.GetLineFromPosition(ScopeSpan.End);

                        if (Math.Abs(StartLine.LineNumber - EndLine.LineNumber) <= 3)
                            continue;

                        // Arguments: not collapsed by default, not an implementation region; the
                        // statement text serves as both the collapsed label and the hover hint.
                        var TagSpan = new TagSpan<IOutliningRegionTag>(new SnapshotSpan(StartLine.Start, EndLine.End), new OutliningRegionTag(false, false, PScope.ScopeStatement.ToString(), PScope.ScopeStatement.ToString()));

                        Tags.Add(TagSpan);
                    }
                }
            }
            catch
            { }
            return Tags;
        }
    }
}
