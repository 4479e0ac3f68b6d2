/*
 * Exports, through MEF, the QuickInfo source for VSDP buffers, ordered before the default
 * presenter. Each buffer caches one QuickInfoSource in its properties. The source gets this
 * provider, which gives it access to the imported navigator and buffer factory services.
 */
#region Using Directives

using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

#endregion

namespace Calvenex.VSDP.EditorExtensions
{
    [Export(typeof(IQuickInfoSourceProvider))]
    [ContentType("VSDP")]
    [Order(Before = "Default Quick Info Presenter")]
    [Name("VSDP QuickInfo Source")]
    public class QuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        [Import]
        public ITextStructureNavigatorSelectorService Navigator { get; set; }
        [Import]
        public ITextBufferFactoryService Factory { get; set; }

        public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            return textBuffer.Properties.GetOrCreateSingletonProperty(() => new QuickInfoSource(this, textBuffer));
        }
    }
}
