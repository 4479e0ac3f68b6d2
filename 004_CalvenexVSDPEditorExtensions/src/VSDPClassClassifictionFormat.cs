/*
 * Exports through MEF the default look of text classified as a VSDP class: bold teal, based on the
 * 'User Types' format and shown as 'VSDP Class' among the user-adjustable font and color settings.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using System.Windows.Media;

namespace Calvenex.VSDP.EditorExtensions
{
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = VSDPClassificationConstants.Class)]
    [Name("VSDPClassFormatDefinition")]
    [UserVisible(true)]
    [Order]
    [BaseDefinition("User Types")]
    public sealed class VSDPClassClassifictionFormat : ClassificationFormatDefinition
    {
        public VSDPClassClassifictionFormat()
        {
            this.ForegroundColor = Colors.Teal;
            this.IsBold = true;
            this.DisplayName = "VSDP Class";
        }
    }
}
