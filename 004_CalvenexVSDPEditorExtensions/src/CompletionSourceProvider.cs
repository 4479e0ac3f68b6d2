/*
 * Exports, through MEF, the completion source for VSDP buffers. Each buffer stores one
 * CompletionSource in its properties, so every request for that buffer reuses it. The source gets
 * this provider, which gives it access to the imported Navigator.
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
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType("VSDP")]
    [Name("VSDP Completion Source")]
    public class CompletionSourceProvider : ICompletionSourceProvider
    {
        [Import]
        public ITextStructureNavigatorSelectorService Navigator { get; set; }

        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
        {
            return textBuffer.Properties.GetOrCreateSingletonProperty(() => new CompletionSource(this, textBuffer));
        }
    }
}
