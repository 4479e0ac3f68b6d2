/*
 * Supplies highlight taggers for VSDP text views through MEF. The editor imports the text search
 * and navigator services into this provider, and each view gets one HighlighterTagger built from
 * them and from its own buffer.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace Calvenex.VSDP.EditorExtensions
{
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("VSDP")]
    [TagType(typeof(HighlighterTag))]
    public sealed class HighlighterTaggerProvider : IViewTaggerProvider
    {
        [Import]
        internal ITextSearchService TextSearchService { get; set; }

        [Import]
        internal ITextStructureNavigatorSelectorService TextStructureNavigatorSelector { get; set; }

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            // Only the view's top-level buffer is tagged; a request for any other buffer in the
            // view gets null, so no tagger is made for it.
            if (textView.TextBuffer != buffer)
            {
                return null;
            }
            ITextStructureNavigator navigator = TextStructureNavigatorSelector.GetTextStructureNavigator(buffer);
            // One HighlighterTagger per view is stored in its property bag, so later requests
            // for the same view reuse it.
            return textView.Properties.GetOrCreateSingletonProperty(() => new HighlighterTagger(textView, buffer, TextSearchService, navigator)) as ITagger<T>;
        }
    }
}
