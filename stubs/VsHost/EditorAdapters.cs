// Stand-in for the editor's adapter service (IVsEditorAdaptersFactoryService), exported to the
// composed parts. Its one called member, GetWpfTextView, would hand a WPF text view for an
// IVsTextView; no WPF view can exist here (see DESIGN "WPF"), so it says so by throwing, and the
// host logs what a view creation listener throws and goes on, as the editor does.
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;

namespace VsHost
{
    /// <summary>
    /// Every member throws NotSupportedException, whereas the editor's service creates adapters and
    /// maps between adapters, buffers and views; nothing here ever yields a buffer, view or code
    /// window, so a caller gets an exception rather than null.
    /// </summary>
    [Export(typeof(IVsEditorAdaptersFactoryService))]
    public class EditorAdapters : IVsEditorAdaptersFactoryService
    {
        public global::Microsoft.VisualStudio.Text.Editor.IWpfTextView GetWpfTextView(global::Microsoft.VisualStudio.TextManager.Interop.IVsTextView viewAdapter)
        {
            throw new NotSupportedException("A WPF text view cannot be made here (no WPF).");
        }

        public global::Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer CreateVsTextBufferAdapter(global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer CreateVsTextBufferAdapter(global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, global::Microsoft.VisualStudio.Utilities.IContentType contentType) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer CreateVsTextBufferAdapterForSecondaryBuffer(global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, global::Microsoft.VisualStudio.Text.ITextBuffer secondaryBuffer) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.IVsTextView CreateVsTextViewAdapter(global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.IVsTextView CreateVsTextViewAdapter(global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, global::Microsoft.VisualStudio.Text.Editor.ITextViewRoleSet roles) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow CreateVsCodeWindowAdapter(global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.IVsTextBufferCoordinator CreateVsTextBufferCoordinatorAdapter() { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.Text.ITextBuffer GetDataBuffer(global::Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer bufferAdapter) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.Text.ITextBuffer GetDocumentBuffer(global::Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer bufferAdapter) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.Text.Editor.IWpfTextViewHost GetWpfTextViewHost(global::Microsoft.VisualStudio.TextManager.Interop.IVsTextView viewAdapter) { throw new global::System.NotSupportedException(); }
        public void SetDataBuffer(global::Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer bufferAdapter, global::Microsoft.VisualStudio.Text.ITextBuffer dataBuffer) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer GetBufferAdapter(global::Microsoft.VisualStudio.Text.ITextBuffer textBuffer) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.IVsTextView GetViewAdapter(global::Microsoft.VisualStudio.Text.Editor.ITextView textView) { throw new global::System.NotSupportedException(); }
    }
}
