using System;
using System.Linq;
using System.Runtime.InteropServices;
using Calvenex.VSDP.Parser;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Calvenex.VSDP
{
	/// <summary>
	/// Registers this class as the editor factory for D source files; editor windows are a code
	/// window over a text buffer.
	/// </summary>
	[Guid("B314F6E6-9884-4F2F-9DBA-886BC49B7A4B")]
	internal class VSDPCodeEditorFactory : IVsEditorFactory
	{
		private ServiceProvider ServiceProvider;
		private VSDPPackage Package;
		
		public VSDPCodeEditorFactory(VSDPPackage Package)
		{
			this.Package = Package;
		}

		public int Close()
		{
			return VSConstants.S_OK;
		}

		public int CreateEditorInstance(uint createEditorFlags, string documentMoniker, string physicalView, IVsHierarchy hierarchy, uint itemid, IntPtr docDataExisting, out IntPtr docView, out IntPtr docData, out string editorCaption, out Guid commandUIGuid, out int createDocumentWindowFlags)
		{
			docView = IntPtr.Zero;
			docData = IntPtr.Zero;
			// Overwritten by CreateDocumentView below, but every out parameter must be set before
			// the early return.
			commandUIGuid = new Guid("{B314F6E6-9884-4F2F-9DBA-886BC49B7A4B}");
			editorCaption = null;
			createDocumentWindowFlags = 0;

			// If this is not specified, we're not being asked to actually create anything.
			if ((createEditorFlags & (VSConstants.CEF_OPENFILE | VSConstants.CEF_SILENT)) == 0)
				return VSConstants.E_INVALIDARG;

			// Get the text buffer
			IVsTextLines TextLines = GetTextBuffer(docDataExisting);

			// Assign to docdata out parameter.
			if (docDataExisting != IntPtr.Zero)
			{
				// Use the existing docdata.
				docData = docDataExisting;
				// The caller keeps its own reference to the existing docdata, so handing it back
				// out needs an extra AddRef to balance the release made by the caller of this
				// method.
				Marshal.AddRef(docData);
			}
			else
			{
				// Assign TextLines.
				docData = Marshal.GetIUnknownForObject(TextLines);
			}

			// Only a docdata created here is released on failure; an existing one is left to its
			// owner.
			try
			{
				// Create the view.
				docView = CreateDocumentView(physicalView, hierarchy, itemid, TextLines, out editorCaption, out commandUIGuid);
			}
			finally
			{
				// Release the IUnknown if we've failed.
				if (docView == IntPtr.Zero && docDataExisting != docData && docData != IntPtr.Zero)
				{
					Marshal.Release(docData);
					docData = IntPtr.Zero;
				}
			}

			return VSConstants.S_OK;
		}
		
		private IVsTextLines GetTextBuffer(System.IntPtr punkDocDataExisting)
		{
			IVsTextLines TextLines;
			if (punkDocDataExisting == IntPtr.Zero)
			{
				// Create a new IVsTextLines buffer.
				Guid LinesGuid = typeof(IVsTextLines).GUID;
				Guid TextBufferGuid = typeof(VsTextBufferClass).GUID;

				//create the buffer
				TextLines = (IVsTextLines)Package.CreateInstance(ref TextBufferGuid, ref LinesGuid, typeof(IVsTextLines));

				Microsoft.VisualStudio.OLE.Interop.IObjectWithSite ObjWithSite = (Microsoft.VisualStudio.OLE.Interop.IObjectWithSite)TextLines;
				// The new buffer must be sited before use. This needs SetSite to have run first,
				// because ServiceProvider stays null until then.
				ObjWithSite.SetSite(ServiceProvider.GetService(typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider)));
			}
			else
			{
				// Use the existing text buffer.
				Object DataObject = Marshal.GetObjectForIUnknown(punkDocDataExisting);
				TextLines = DataObject as IVsTextLines;
				// Existing docdata may be a buffer provider instead of a buffer; any other type is
				// rejected with VS_E_INCOMPATIBLEDOCDATA.
				if (TextLines == null)
				{
					// Try get the text buffer from textbuffer provider.
					IVsTextBufferProvider TextBufferProvider = DataObject as IVsTextBufferProvider;

					if (TextBufferProvider != null)
						TextBufferProvider.GetTextBuffer(out TextLines);
					else
						// Unknown docData type.
						ErrorHandler.ThrowOnFailure(VSConstants.VS_E_INCOMPATIBLEDOCDATA);
				}
			}

			return TextLines;
		}

		private IntPtr CreateDocumentView(string physicalView, IVsHierarchy hierarchy, uint itemid, IVsTextLines textLines, out string editorCaption, out Guid cmdUI)
		{
			// Initialize output parameters.
			editorCaption = "";
			cmdUI = Guid.Empty;

			// Only the primary view, given as a null or empty physical view, is supported, which
			// matches MapLogicalView.
			if (!String.IsNullOrEmpty(physicalView))
			{
				// Not supported.
				ErrorHandler.ThrowOnFailure(VSConstants.VS_E_UNSUPPORTEDFORMAT);
				return IntPtr.Zero;
			}
			else
			{
				// Create the Document (editor) 
				Guid ViewGuid = typeof(IVsCodeWindow).GUID;
				Guid ClsidCodeWindow = typeof(VsCodeWindowClass).GUID;
				IVsCodeWindow CodeWindow = (IVsCodeWindow)Package.CreateInstance(ref ClsidCodeWindow, ref ViewGuid, typeof(IVsCodeWindow));
				// Set the buffer

				ErrorHandler.ThrowOnFailure(CodeWindow.SetBuffer(textLines));
				// A null base caption lets the code window build the caption from the document.
				ErrorHandler.ThrowOnFailure(CodeWindow.SetBaseEditorCaption(null));
				ErrorHandler.ThrowOnFailure(CodeWindow.GetEditorCaption(READONLYSTATUS.ROSTATUS_Unknown, out editorCaption));

				cmdUI = VSConstants.VsEditorFactoryGuid.TextEditor_guid;
				return Marshal.GetIUnknownForObject(CodeWindow);
			}
		}

		/// <summary>
		/// Maps only the primary logical view; every other view id gets E_NOTIMPL.
		/// </summary>
		public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
		{
			pbstrPhysicalView = null;    // initialize out parameter

			// we support only a single physical view
			if (rguidLogicalView == VSConstants.LOGVIEWID.Primary_guid)
				return VSConstants.S_OK;        // primary view uses NULL as pbstrPhysicalView
			else
				return VSConstants.E_NOTIMPL;   // you must return E_NOTIMPL for any unrecognized rguidLogicalView values
		}

		public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
		{
			this.ServiceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider(psp);
			return VSConstants.S_OK;
		}
	}
}
