/*
 * Exports through MEF the default look of text classified as an unknown VSDP symbol: bold dark
 * cyan, based on the 'User Types' format and shown as 'VSDP Unknown Symbol' among the
 * user-adjustable font and color settings.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using System.Windows.Media;

namespace Calvenex.VSDP.EditorExtensions
{
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = VSDPClassificationConstants.UnknownSymbol)]
    [Name("VSDPUnknownSymbolFormatDefinition")]
    [UserVisible(true)]
    [Order]
    [BaseDefinition("User Types")]
    public sealed class VSDPUnknownSymbolClassifictionFormat : ClassificationFormatDefinition
    {
        public VSDPUnknownSymbolClassifictionFormat()
        {
            this.ForegroundColor = Colors.DarkCyan;
            this.IsBold = true;
            this.DisplayName = "VSDP Unknown Symbol";
        }
    }
}
