/*
 * Exported through MEF as a view tagger provider that creates error taggers for the "VSDP" content
 * type. CreateTagger returns null unless the buffer is the view's own text buffer, and it keeps
 * one ErrorTagger per buffer in that buffer's property bag, so repeated requests share it.
 */
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace Calvenex.VSDP.EditorExtensions
{
	[Export(typeof(IViewTaggerProvider))]
	[TagType(typeof(ErrorTag))]
	[Order(After = "SmartTagger")]
	[ContentTypeAttribute("VSDP")]
	[NameAttribute("ErrorTagger")]
	public class ErrorTagProvider : IViewTaggerProvider
	{
		#region IViewTaggerProvider Members

		public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
		{
			if (buffer == null || textView == null)
				return null;

			// only tag the view's text buffer
			if (object.ReferenceEquals(buffer, textView.TextBuffer) == false)
				return null;

			// Perform one-per-textbuffer initialization
			return buffer.Properties.GetOrCreateSingletonProperty<ErrorTagger>(() => new ErrorTagger(textView)) as ITagger<T>;
		}

		#endregion
	}
}
