/*
 * Exports through MEF the default look of text classified as a VSDP alias: bold gray, based on the
 * 'User Types' format and shown as 'VSDP Alias' among the user-adjustable font and color settings.
 */
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using System.Windows.Media;

namespace Calvenex.VSDP.EditorExtensions
{
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = VSDPClassificationConstants.Alias)]
    [Name("VSDPAliasFormatDefinition")]
    [UserVisible(true)]
    [Order]
    [BaseDefinition("User Types")]
    public sealed class VSDPAliasClassifictionFormat : ClassificationFormatDefinition
    {
        public VSDPAliasClassifictionFormat()
        {
            this.ForegroundColor = Colors.Gray;
            this.IsBold = true;
            this.DisplayName = "VSDP Alias";
        }
    }
}
