/*
 * Supplies outlining-region taggers for VSDP content through MEF. It creates one RegionTagger per
 * text buffer and stores it in the buffer's properties, so later requests for that buffer reuse
 * it.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace Calvenex.VSDP.EditorExtensions
{
    [TagType(typeof(IOutliningRegionTag))]
    [ContentType("VSDP")]
    [Export(typeof(ITaggerProvider))]
    public sealed class RegionTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer)
            where T : ITag
        {
            return buffer.Properties.GetOrCreateSingletonProperty<ITagger<T>>(() => new RegionTagger(buffer) as ITagger<T>);
        }
    }
}
