/*
 * Gives the editor one signature help source per VSDP text buffer, ordered ahead of the default
 * provider.
 */
namespace Calvenex.VSDP.EditorExtensions
{
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Language.Intellisense;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Utilities;

    [Export(typeof(ISignatureHelpSourceProvider))]
    [Name("VSDP Signature Help Source Provider")]
    [ContentType("VSDP")]
    [Order(Before = "default")]
    public class SignatureHelpSourceProvider : ISignatureHelpSourceProvider
    {
        public ISignatureHelpSource TryCreateSignatureHelpSource(ITextBuffer textBuffer)
        {
            // The buffer's property bag caches the first SignatureHelpSource, so later calls for
            // the same buffer return it rather than building another.
            return textBuffer.Properties.GetOrCreateSingletonProperty<SignatureHelpSource>(() =>
            {
                return new SignatureHelpSource(textBuffer);
            });

        }

    }
}
