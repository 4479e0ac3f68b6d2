/*
 * Supplies classifiers for VSDP buffers through MEF. A buffer with no ITextDocument property gets
 * none. Every other buffer gets one VSDPClassifier, created on the first request and kept in the
 * buffer's properties so later calls reuse it.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
	[Export(typeof(IClassifierProvider))]
	[ContentType("VSDP")]
	public class VSDPClassificationProvider : IClassifierProvider
	{
		[Import]
		private IClassificationTypeRegistryService classificationRegistryService { get; set; }

		public IClassifier GetClassifier(ITextBuffer textBuffer)
		{
			if (!textBuffer.Properties.ContainsProperty(typeof(ITextDocument)))
				return null;
			return textBuffer.Properties.GetOrCreateSingletonProperty<VSDPClassifier>(() => new VSDPClassifier(textBuffer, classificationRegistryService));
		}
	}
}
