/*
 * Exports a MEF provider that gives each VSDP text view one shared BraceMatcherTagger for text
 * marker tags, and no tagger for a buffer that is not the view's own.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace Calvenex.VSDP.EditorExtensions
{
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("VSDP")]
    [TagType(typeof(TextMarkerTag))]
    public class BraceMatcherProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            if (textView == null || textView.TextBuffer != buffer)//just to be safe
            {
                return null;
            }

            // The 'as' cast yields null when the cached tagger is not an ITagger<T> for the T
            // requested.
            return textView.Properties.GetOrCreateSingletonProperty(() => new BraceMatcherTagger(textView, buffer)) as ITagger<T>;//just want a BraceMatcherTagger for every editor
        }
    }
}
