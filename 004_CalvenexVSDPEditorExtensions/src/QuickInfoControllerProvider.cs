/*
 * Exports a MEF provider that gives VSDP text views a quick info controller. The controller is
 * stored as a singleton property on the view. Later calls for the same view return that first
 * controller, which was built with the first call's subject buffers and this provider, and the
 * provider carries the imported broker.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Editor;
using Calvenex.VSDP.Parser;
using System.Windows.Controls;

namespace Calvenex.VSDP.EditorExtensions
{
	[Export(typeof(IIntellisenseControllerProvider))]
	[Name("VSDP QuickInfo Controller")]
	[ContentType("VSDP")]
	public class QuickInfoControllerProvider : IIntellisenseControllerProvider
	{
        [Import]
        public IQuickInfoBroker Broker { get; set; }

        public IIntellisenseController TryCreateIntellisenseController(ITextView textView, IList<ITextBuffer> subjectBuffers)
        {
            return textView.Properties.GetOrCreateSingletonProperty<QuickInfoController>(
                () => new QuickInfoController(textView, subjectBuffers, this)
                );
        }
	}
}
