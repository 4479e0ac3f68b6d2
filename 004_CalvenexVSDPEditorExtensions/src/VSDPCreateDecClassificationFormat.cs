/*
 * Exports through MEF a user-visible format named 'VSDP Declaration Creation' for the
 * declaration-creation classification. It sets no color or weight of its own and, unlike the
 * sibling formats, names no base definition.
 */
using Microsoft.VisualStudio.Text.Classification;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;

namespace Calvenex.VSDP.EditorExtensions
{
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = VSDPClassificationConstants.CreateDec)]
    [Name("VSDPCreateDecFormatDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPCreateDecClassificationFormat : ClassificationFormatDefinition
    {
        public VSDPCreateDecClassificationFormat()
        {
            this.DisplayName = "VSDP Declaration Creation";
        }
    }
}
