/*
 * Provides, through MEF, SmartTag taggers for VSDP views, ordered before "default". It returns no
 * tagger unless the requested buffer is the view's own text buffer. Otherwise each view gets a
 * single SmartTagger that shares this provider and its imported navigator.
 */
#region Using Directives

using System.ComponentModel.Composition;
using PackageUtils;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

using Calvenex.VSDP.Parser;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Windows;

#endregion

namespace Calvenex.VSDP.EditorExtensions
{
    [Name("SmartTagger")]
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("VSDP")]
    [TagType(typeof(SmartTag))]
    [Order(Before = "default")]
    public class SmartTaggerProvider : IViewTaggerProvider
    {
        [Import(typeof(ITextStructureNavigatorSelectorService))]
        public ITextStructureNavigatorSelectorService Navigator { get; set; }

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer)
            where T : ITag
        {
            // A missing buffer or view gives no tagger.
            if (buffer == null || textView == null)
                return null;

            // Buffers other than the view's top buffer, such as underlying source buffers, get no
            // tagger, so each view has one smart tagger at most.
            if (buffer != textView.TextBuffer)
                return null;

            // One SmartTagger per view is cached; the cast yields null when T is not compatible.
            return textView.Properties.GetOrCreateSingletonProperty(() => new SmartTagger(this, buffer, textView) as ITagger<T>);
        }
    }
}
