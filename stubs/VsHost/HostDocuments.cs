// Stand-in for Visual Studio's document windows: opening a document through its editor factory,
// its window frame, text buffer, code window and text view over the stand-in editor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VsHost
{
    public class HostOpenDocument : IVsUIShellOpenDocument
    {
        private readonly Host Host;
        /// <summary>The open documents' frames by full path (compared without case, as Windows does).</summary>
        public readonly Dictionary<string, HostWindowFrame> Frames = new Dictionary<string, HostWindowFrame>(StringComparer.OrdinalIgnoreCase);

        public HostOpenDocument(Host Host)
        {
            this.Host = Host;
        }

        /// <summary>Opens the document in the project that holds it (or none), or shows its frame
        /// when it is open already.</summary>
        public int OpenDocumentViaProject(string pszMkDocument, ref Guid rguidLogicalView, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP, out IVsUIHierarchy ppHier, out uint pitemid, out IVsWindowFrame ppWindowFrame)
        {
            ppSP = Host;
            string FullPath = Path.GetFullPath(pszMkDocument);
            HostWindowFrame Frame;
            if (!Frames.TryGetValue(FullPath, out Frame))
            {
                Frame = Open(FullPath, rguidLogicalView);
                if (Frame == null)
                {
                    ppHier = null;
                    pitemid = VSConstants.VSITEMID_NIL;
                    ppWindowFrame = null;
                    return VSConstants.E_FAIL;
                }
                Frames[FullPath] = Frame;
            }
            ppHier = Frame.Hierarchy;
            pitemid = Frame.ItemId;
            ppWindowFrame = Frame;
            return VSConstants.S_OK;
        }

        /// <summary>The editor factory of the highest priority registered for the extension
        /// (ProvideEditorExtension of the loaded packages) makes the document's data and view; the
        /// data is then loaded from the file.</summary>
        private HostWindowFrame Open(string FullPath, Guid LogicalView)
        {
            IVsEditorFactory Factory = Host.EditorFactoryFor(Path.GetExtension(FullPath));
            if (Factory == null)
            {
                Console.WriteLine("No editor is registered for " + Path.GetExtension(FullPath) + " files.");
                return null;
            }

            IVsUIHierarchy Hierarchy;
            uint ItemId;
            Host.FindDocumentInProjects(FullPath, out Hierarchy, out ItemId);

            if (LogicalView == Guid.Empty)
                LogicalView = VSConstants.LOGVIEWID.Primary_guid;
            string PhysicalView;
            ErrorHandler.ThrowOnFailure(Factory.MapLogicalView(ref LogicalView, out PhysicalView));
            IntPtr DocView, DocData;
            string Caption;
            Guid CommandUI;
            int Flags;
            // This stub drops the caption, command UI guid and flags the factory returns. It also
            // does not enter the document in a running document table, as Visual Studio does when
            // it opens a file.
            ErrorHandler.ThrowOnFailure(Factory.CreateEditorInstance(VSConstants.CEF_OPENFILE, FullPath, PhysicalView, Hierarchy, ItemId, IntPtr.Zero,
                out DocView, out DocData, out Caption, out CommandUI, out Flags));
            object View = Microsoft.VisualStudio.Shell.ComStructure.TakeObject(DocView);
            object Data = Microsoft.VisualStudio.Shell.ComStructure.TakeObject(DocData);
            ErrorHandler.ThrowOnFailure(((IVsPersistDocData)Data).LoadDocData(FullPath));
            return new HostWindowFrame(Host, FullPath, Hierarchy, ItemId, View);
        }

        /// <summary>
        /// These members of IVsUIShellOpenDocument throw NotSupportedException in this stub,
        /// whereas Visual Studio's shell service implements them. Only OpenDocumentViaProject works
        /// here.
        /// </summary>
        public global::System.Int32 IsDocumentOpen(global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy pHierCaller, global::System.UInt32 itemidCaller, global::System.String pszMkDocument, ref global::System.Guid rguidLogicalView, global::System.UInt32 grfIDO, out global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy ppHierOpen, global::System.UInt32[] pitemidOpen, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame, out global::System.Int32 pfOpen) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 IsDocumentInAProject(global::System.String pszMkDocument, out global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy ppUIH, out global::System.UInt32 pitemid, out global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP, out global::System.Int32 pDocInProj) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 OpenStandardEditor(global::System.UInt32 grfOpenStandard, global::System.String pszMkDocument, ref global::System.Guid rguidLogicalView, global::System.String pszOwnerCaption, global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy pHier, global::System.UInt32 itemid, global::System.IntPtr punkDocDataExisting, global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 OpenStandardPreviewer(global::System.UInt32 ospOpenDocPreviewer, global::System.String pszURL, global::Microsoft.VisualStudio.Shell.Interop.VSPREVIEWRESOLUTION resolution, global::System.UInt32 dwReserved) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetStandardEditorFactory(global::System.UInt32 dwReserved, ref global::System.Guid pguidEditorType, global::System.String pszMkDocument, ref global::System.Guid rguidLogicalView, out global::System.String pbstrPhysicalView, out global::Microsoft.VisualStudio.Shell.Interop.IVsEditorFactory ppEF) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 MapLogicalView(ref global::System.Guid rguidEditorType, ref global::System.Guid rguidLogicalView, out global::System.String pbstrPhysicalView) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 OpenSpecificEditor(global::System.UInt32 grfOpenSpecific, global::System.String pszMkDocument, ref global::System.Guid rguidEditorType, global::System.String pszPhysicalView, ref global::System.Guid rguidLogicalView, global::System.String pszOwnerCaption, global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy pHier, global::System.UInt32 itemid, global::System.IntPtr punkDocDataExisting, global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider pSPHierContext, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 InitializeEditorInstance(global::System.UInt32 grfIEI, global::System.IntPtr punkDocView, global::System.IntPtr punkDocData, global::System.String pszMkDocument, ref global::System.Guid rguidEditorType, global::System.String pszPhysicalView, ref global::System.Guid rguidLogicalView, global::System.String pszOwnerCaption, global::System.String pszEditorCaption, global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy pHier, global::System.UInt32 itemid, global::System.IntPtr punkDocDataExisting, global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider pSPHierContext, ref global::System.Guid rguidCmdUI, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 IsSpecificDocumentViewOpen(global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy pHierCaller, global::System.UInt32 itemidCaller, global::System.String pszMkDocument, ref global::System.Guid rguidEditorType, global::System.String pszPhysicalView, global::System.UInt32 grfIDO, out global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy ppHierOpen, out global::System.UInt32 pitemidOpen, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame, out global::System.Int32 pfOpen) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 OpenDocumentViaProjectWithSpecific(global::System.String pszMkDocument, global::System.UInt32 grfEditorFlags, ref global::System.Guid rguidEditorType, global::System.String pszPhysicalView, ref global::System.Guid rguidLogicalView, out global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP, out global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy ppHier, out global::System.UInt32 pitemid, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 OpenCopyOfStandardEditor(global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame pWindowFrame, ref global::System.Guid rguidLogicalView, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppNewWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetFirstDefaultPreviewer(out global::System.String pbstrDefBrowserPath, out global::System.Int32 pfIsInternalBrowser, out global::System.Int32 pfIsSystemBrowser) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SearchProjectsForRelativePath(global::System.UInt32 grfRPS, global::System.String pszRelPath, global::System.String[] pbstrAbsPath) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 AddStandardPreviewer(global::System.String pszExePath, global::System.String pszDisplayName, global::System.Int32 fUseDDE, global::System.String pszDDEService, global::System.String pszDDETopicOpenURL, global::System.String pszDDEItemOpenURL, global::System.String pszDDETopicActivate, global::System.String pszDDEItemActivate, global::System.UInt32 aspAddPreviewerFlags) { throw new global::System.NotSupportedException(); }
    }

    /// <summary>The window of an open document. Showing it the first time creates the code
    /// window's view; showing it makes its document the active one (DTE WindowActivated).</summary>
    public class HostWindowFrame : IVsWindowFrame
    {
        private readonly Host Host;
        public readonly string Path;
        public readonly IVsUIHierarchy Hierarchy;
        public readonly uint ItemId;
        public readonly object DocView;
        public HostDocument Document { get; private set; }

        public HostWindowFrame(Host Host, string Path, IVsUIHierarchy Hierarchy, uint ItemId, object DocView)
        {
            this.Host = Host;
            this.Path = Path;
            this.Hierarchy = Hierarchy;
            this.ItemId = ItemId;
            this.DocView = DocView;
        }

        /// <summary>The code window's primary view, or the view itself.</summary>
        public HostTextView TextView
        {
            get
            {
                IVsTextView View = DocView as IVsTextView;
                var CodeWindow = DocView as IVsCodeWindow;
                if (View == null && CodeWindow != null)
                    CodeWindow.GetPrimaryView(out View);
                return View as HostTextView;
            }
        }

        public int Show()
        {
            if (Document == null)
            {
                Document = new HostDocument(Path, Host.FindProjectItem(Path));
                var View = TextView;
                if (View != null)
                    Host.ViewCreated(View);
            }
            Host.DTE.Activate(Document);
            return VSConstants.S_OK;
        }

        public int GetProperty(int propid, out object pvar)
        {
            if (propid == (int)__VSFPROPID.VSFPROPID_DocView)
            {
                pvar = DocView;
                return VSConstants.S_OK;
            }
            // Every frame property except VSFPROPID_DocView gives E_NOTIMPL in this stub. Visual
            // Studio's frames answer many more, such as the caption, the doc data and the
            // hierarchy.
            pvar = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Hiding, closing, positioning and the other frame calls throw NotSupportedException in
        /// this stub, whereas Visual Studio's window frames carry them out.
        /// </summary>
        public global::System.Int32 Hide() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 IsVisible() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ShowNoActivate() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CloseFrame(global::System.UInt32 grfSaveOptions) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetFramePos(global::Microsoft.VisualStudio.Shell.Interop.VSSETFRAMEPOS dwSFP, ref global::System.Guid rguidRelativeTo, global::System.Int32 x, global::System.Int32 y, global::System.Int32 cx, global::System.Int32 cy) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetFramePos(global::Microsoft.VisualStudio.Shell.Interop.VSSETFRAMEPOS[] pdwSFP, out global::System.Guid pguidRelativeTo, out global::System.Int32 px, out global::System.Int32 py, out global::System.Int32 pcx, out global::System.Int32 pcy) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetProperty(global::System.Int32 propid, global::System.Object var) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetGuidProperty(global::System.Int32 propid, out global::System.Guid pguid) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetGuidProperty(global::System.Int32 propid, ref global::System.Guid rguid) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 QueryViewInterface(ref global::System.Guid riid, out global::System.IntPtr ppv) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 IsOnScreen(out global::System.Int32 pfOnScreen) { throw new global::System.NotSupportedException(); }
    }

    /// <summary>A document's text: the stand-in editor's buffer, with its ITextDocument, once
    /// LoadDocData has read the file (with the content type the composed definitions give it).</summary>
    public class HostTextLines : IVsTextLines, IVsPersistDocData, IObjectWithSite
    {
        private readonly Host Host;

        public HostTextLines(Host Host)
        {
            this.Host = Host;
        }

        /// <summary>The open document in the stand-in editor: buffer, view and the parts made for it.</summary>
        public EditorDocument Document { get; private set; }

        public int LoadDocData(string pszMkDocument)
        {
            Document = Host.Editor.Open(pszMkDocument);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// This stub drops the site, and its GetSite throws. Visual Studio's text buffer keeps the
        /// site it is given.
        /// </summary>
        public void SetSite(object pUnkSite)
        {
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }

        public void GetSite(ref Guid riid, out IntPtr ppvSite) { throw new NotSupportedException(); }
        public int GetLineCount(out int piLineCount) { throw new NotSupportedException(); }
        public int GetSize(out int piLength) { throw new NotSupportedException(); }
        public int GetLengthOfLine(int iLine, out int piLength) { throw new NotSupportedException(); }
        public int GetPositionOfLineIndex(int iLine, int iIndex, out int piPosition) { throw new NotSupportedException(); }
        public int GetLineIndexOfPosition(int iPosition, out int piLine, out int piColumn) { throw new NotSupportedException(); }
        public int GetLineText(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, out string pbstrBuf) { throw new NotSupportedException(); }
        public global::System.Int32 LockBuffer() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 UnlockBuffer() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 InitializeContent(global::System.String pszText, global::System.Int32 iLength) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetStateFlags(out global::System.UInt32 pdwReadOnlyFlags) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetStateFlags(global::System.UInt32 dwReadOnlyFlags) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetPositionOfLine(global::System.Int32 iLine, out global::System.Int32 piPosition) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetLanguageServiceID(out global::System.Guid pguidLangService) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetLanguageServiceID(ref global::System.Guid guidLangService) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetUndoManager(out global::Microsoft.VisualStudio.OLE.Interop.IOleUndoManager ppUndoManager) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved1() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved2() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved3() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved4() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reload(global::System.Int32 fUndoable) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 LockBufferEx(global::System.UInt32 dwFlags) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 UnlockBufferEx(global::System.UInt32 dwFlags) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetLastLineIndex(out global::System.Int32 piLine, out global::System.Int32 piIndex) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved5() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved6() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved7() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved8() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved9() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 Reserved10() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetMarkerData(global::System.Int32 iTopLine, global::System.Int32 iBottomLine, global::Microsoft.VisualStudio.TextManager.Interop.MARKERDATA[] pMarkerData) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReleaseMarkerData(global::Microsoft.VisualStudio.TextManager.Interop.MARKERDATA[] pMarkerData) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetLineData(global::System.Int32 iLine, global::Microsoft.VisualStudio.TextManager.Interop.LINEDATA[] pLineData, global::Microsoft.VisualStudio.TextManager.Interop.MARKERDATA[] pMarkerData) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReleaseLineData(global::Microsoft.VisualStudio.TextManager.Interop.LINEDATA[] pLineData) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CopyLineText(global::System.Int32 iStartLine, global::System.Int32 iStartIndex, global::System.Int32 iEndLine, global::System.Int32 iEndIndex, global::System.IntPtr pszBuf, ref global::System.Int32 pcchBuf) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReplaceLines(global::System.Int32 iStartLine, global::System.Int32 iStartIndex, global::System.Int32 iEndLine, global::System.Int32 iEndIndex, global::System.IntPtr pszText, global::System.Int32 iNewLen, global::Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pChangedSpan) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CanReplaceLines(global::System.Int32 iStartLine, global::System.Int32 iStartIndex, global::System.Int32 iEndLine, global::System.Int32 iEndIndex, global::System.Int32 iNewLen) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CreateLineMarker(global::System.Int32 iMarkerType, global::System.Int32 iStartLine, global::System.Int32 iStartIndex, global::System.Int32 iEndLine, global::System.Int32 iEndIndex, global::Microsoft.VisualStudio.TextManager.Interop.IVsTextMarkerClient pClient, global::Microsoft.VisualStudio.TextManager.Interop.IVsTextLineMarker[] ppMarker) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 EnumMarkers(global::System.Int32 iStartLine, global::System.Int32 iStartIndex, global::System.Int32 iEndLine, global::System.Int32 iEndIndex, global::System.Int32 iMarkerType, global::System.UInt32 dwFlags, out global::Microsoft.VisualStudio.TextManager.Interop.IVsEnumLineMarkers ppEnum) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 FindMarkerByLineIndex(global::System.Int32 iMarkerType, global::System.Int32 iStartingLine, global::System.Int32 iStartingIndex, global::System.UInt32 dwFlags, out global::Microsoft.VisualStudio.TextManager.Interop.IVsTextLineMarker ppMarker) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 AdviseTextLinesEvents(global::Microsoft.VisualStudio.TextManager.Interop.IVsTextLinesEvents pSink, out global::System.UInt32 pdwCookie) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 UnadviseTextLinesEvents(global::System.UInt32 dwCookie) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetPairExtents(global::Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pSpanIn, global::Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pSpanOut) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReloadLines(global::System.Int32 iStartLine, global::System.Int32 iStartIndex, global::System.Int32 iEndLine, global::System.Int32 iEndIndex, global::System.IntPtr pszText, global::System.Int32 iNewLen, global::Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pChangedSpan) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 IVsTextLinesReserved1(global::System.Int32 iLine, global::Microsoft.VisualStudio.TextManager.Interop.LINEDATA[] pLineData, global::System.Int32 fAttributes) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetLineDataEx(global::System.UInt32 dwFlags, global::System.Int32 iLine, global::System.Int32 iStartIndex, global::System.Int32 iEndIndex, global::Microsoft.VisualStudio.TextManager.Interop.LINEDATAEX[] pLineData, global::Microsoft.VisualStudio.TextManager.Interop.MARKERDATA[] pMarkerData) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReleaseLineDataEx(global::Microsoft.VisualStudio.TextManager.Interop.LINEDATAEX[] pLineData) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CreateEditPoint(global::System.Int32 iLine, global::System.Int32 iIndex, out global::System.Object ppEditPoint) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReplaceLinesEx(global::System.UInt32 dwFlags, global::System.Int32 iStartLine, global::System.Int32 iStartIndex, global::System.Int32 iEndLine, global::System.Int32 iEndIndex, global::System.IntPtr pszText, global::System.Int32 iNewLen, global::Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pChangedSpan) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CreateTextPoint(global::System.Int32 iLine, global::System.Int32 iIndex, out global::System.Object ppTextPoint) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetGuidEditorType(out global::System.Guid pClassID) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 IsDocDataDirty(out global::System.Int32 pfDirty) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetUntitledDocPath(global::System.String pszDocDataPath) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SaveDocData(global::Microsoft.VisualStudio.Shell.Interop.VSSAVEFLAGS dwSave, out global::System.String pbstrMkDocumentNew, out global::System.Int32 pfSaveCanceled) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 OnRegisterDocData(global::System.UInt32 docCookie, global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy pHierNew, global::System.UInt32 itemidNew) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 RenameDocData(global::System.UInt32 grfAttribs, global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy pHierNew, global::System.UInt32 itemidNew, global::System.String pszMkDocumentNew) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 IsDocDataReloadable(out global::System.Int32 pfReloadable) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReloadDocData(global::System.UInt32 grfFlags) { throw new global::System.NotSupportedException(); }
    }

    /// <summary>A code window over a text buffer, with one view made when it is first asked for.</summary>
    public class HostCodeWindow : IVsCodeWindow
    {
        private readonly Host Host;
        private HostTextLines Buffer;
        private HostTextView View;
        private string BaseCaption;

        public HostCodeWindow(Host Host)
        {
            this.Host = Host;
        }

        public int SetBuffer(IVsTextLines pBuffer)
        {
            Buffer = (HostTextLines)pBuffer;
            return VSConstants.S_OK;
        }

        public int GetBuffer(out IVsTextLines ppBuffer)
        {
            ppBuffer = Buffer;
            return VSConstants.S_OK;
        }

        public int GetPrimaryView(out IVsTextView ppView)
        {
            if (View == null && Buffer != null && Buffer.Document != null)
                View = new HostTextView(Buffer);
            ppView = View;
            return View == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public int GetLastActiveView(out IVsTextView ppView)
        {
            return GetPrimaryView(out ppView);
        }

        public int SetBaseEditorCaption(string[] pszBaseEditorCaption)
        {
            BaseCaption = pszBaseEditorCaption == null || pszBaseEditorCaption.Length == 0 ? null : pszBaseEditorCaption[0];
            return VSConstants.S_OK;
        }

        /// <summary>The base caption when one was set; else nothing more than the document's name,
        /// which the frame shows anyway.</summary>
        public int GetEditorCaption(READONLYSTATUS dwReadOnly, out string pbstrEditorCaption)
        {
            pbstrEditorCaption = BaseCaption ?? "";
            return VSConstants.S_OK;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Secondary view and view class calls throw NotSupportedException in this stub, whereas
        /// Visual Studio's code window implements them. Here a code window only ever has its one
        /// primary view.
        /// </summary>
        public global::System.Int32 GetSecondaryView(out global::Microsoft.VisualStudio.TextManager.Interop.IVsTextView ppView) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetViewClassID(ref global::System.Guid clsidView) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetViewClassID(out global::System.Guid pclsidView) { throw new global::System.NotSupportedException(); }
    }

    /// <summary>The view of a code window over the stand-in editor's view. Its command chain
    /// starts with the view itself, which types a character at the caret (TYPECHAR), deletes the
    /// one before it (BACKSPACE) and breaks the line (RETURN); each filter added goes in front.</summary>
    public class HostTextView : IVsTextView, IOleCommandTarget
    {
        public readonly HostTextLines Lines;
        private IOleCommandTarget Chain;

        public HostTextView(HostTextLines Lines)
        {
            this.Lines = Lines;
            Chain = this;
        }

        public EditorTextView View { get { return Lines.Document.View; } }
        private ITextSnapshot Snapshot { get { return Lines.Document.Buffer.CurrentSnapshot; } }

        public int AddCommandFilter(IOleCommandTarget pNewCmdTarg, out IOleCommandTarget ppNextCmdTarg)
        {
            ppNextCmdTarg = Chain;
            Chain = pNewCmdTarg;
            return VSConstants.S_OK;
        }

        public int GetBuffer(out IVsTextLines ppBuffer)
        {
            ppBuffer = Lines;
            return VSConstants.S_OK;
        }

        public int GetCaretPos(out int piLine, out int piColumn)
        {
            return GetLineAndColumn(View.Caret.Position.BufferPosition.Position, out piLine, out piColumn);
        }

        public int SetCaretPos(int iLine, int iColumn)
        {
            var Line = Snapshot.GetLineFromLineNumber(iLine);
            View.Caret.MoveTo(new SnapshotPoint(Snapshot, Line.Start.Position + Math.Min(iColumn, Line.Length)));
            return VSConstants.S_OK;
        }

        public int GetLineAndColumn(int iPos, out int piLine, out int piIndex)
        {
            var Line = Snapshot.GetLineFromPosition(iPos);
            piLine = Line.LineNumber;
            piIndex = iPos - Line.Start.Position;
            return VSConstants.S_OK;
        }

        /// <summary>A view with no screen shows every span already.</summary>
        public int EnsureSpanVisible(TextSpan span)
        {
            // Nothing is scrolled in this stub, while Visual Studio's view scrolls to bring the
            // span into sight.
            return VSConstants.S_OK;
        }

        public int CenterLines(int iTopLine, int iCount)
        {
            // Nothing is scrolled in this stub, while Visual Studio's view scrolls to center the
            // given lines.
            return VSConstants.S_OK;
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // Only the VSStd2K group is known here. Visual Studio's view also answers the VSStd97
            // standard commands, which get OLECMDERR_E_UNKNOWNGROUP from this stub.
            if (pguidCmdGroup != VSConstants.VSStd2K)
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_UNKNOWNGROUP;
            for (int i = 0; i < cCmds; i++)
            {
                var Command = (VSConstants.VSStd2KCmdID)prgCmds[i].cmdID;
                // Only TYPECHAR, BACKSPACE and RETURN are flagged as supported. The other VSStd2K
                // editing commands that Visual Studio's view handles, such as delete or tab, get
                // no flags here.
                bool Supported = Command == VSConstants.VSStd2KCmdID.TYPECHAR || Command == VSConstants.VSStd2KCmdID.BACKSPACE || Command == VSConstants.VSStd2KCmdID.RETURN;
                prgCmds[i].cmdf = Supported ? (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED) : 0;
            }
            return VSConstants.S_OK;
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (pguidCmdGroup != VSConstants.VSStd2K)
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_UNKNOWNGROUP;
            int Caret = View.Caret.Position.BufferPosition.Position;
            switch ((VSConstants.VSStd2KCmdID)nCmdID)
            {
                case VSConstants.VSStd2KCmdID.TYPECHAR:
                    Lines.Document.Buffer.Insert(Caret, ((char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn)).ToString());
                    return VSConstants.S_OK;
                case VSConstants.VSStd2KCmdID.RETURN:
                    Lines.Document.Buffer.Insert(Caret, Environment.NewLine);
                    return VSConstants.S_OK;
                case VSConstants.VSStd2KCmdID.BACKSPACE:
                    if (Caret > 0)
                        Lines.Document.Buffer.Delete(new Span(Caret - 1, 1));
                    return VSConstants.S_OK;
            }
            // Any other command of the group returns OLECMDERR_E_NOTSUPPORTED in this stub instead
            // of being carried out, as Visual Studio's view would.
            return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        /// <summary>Runs a command through the view's chain, as a key press does.</summary>
        public int Execute(Guid Group, uint Command, object Argument)
        {
            IntPtr In = IntPtr.Zero;
            try
            {
                if (Argument != null)
                {
                    In = Marshal.AllocCoTaskMem(16 + 2 * IntPtr.Size);
                    Marshal.GetNativeVariantForObject(Argument, In);
                }
                return Chain.Exec(ref Group, Command, 0, In, IntPtr.Zero);
            }
            finally
            {
                if (In != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(In);
            }
        }

        /// <summary>
        /// Selection, scrolling, word extents, command filter removal and the remaining view calls
        /// throw NotSupportedException in this stub, whereas Visual Studio's text view implements
        /// them.
        /// </summary>
        public global::System.Int32 Initialize(global::Microsoft.VisualStudio.TextManager.Interop.IVsTextLines pBuffer, global::System.IntPtr hwndParent, global::System.UInt32 InitFlags, global::Microsoft.VisualStudio.TextManager.Interop.INITVIEW[] pInitView) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CloseView() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetSelectionSpan(global::Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pSpan) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetSelection(out global::System.Int32 piAnchorLine, out global::System.Int32 piAnchorCol, out global::System.Int32 piEndLine, out global::System.Int32 piEndCol) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetSelection(global::System.Int32 iAnchorLine, global::System.Int32 iAnchorCol, global::System.Int32 iEndLine, global::System.Int32 iEndCol) { throw new global::System.NotSupportedException(); }
        public global::Microsoft.VisualStudio.TextManager.Interop.TextSelMode GetSelectionMode() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetSelectionMode(global::Microsoft.VisualStudio.TextManager.Interop.TextSelMode iSelMode) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ClearSelection(global::System.Int32 fMoveToAnchor) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetSelectedText(out global::System.String pbstrText) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetSelectionDataObject(out global::Microsoft.VisualStudio.OLE.Interop.IDataObject ppIDataObject) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetTextStream(global::System.Int32 iTopLine, global::System.Int32 iTopCol, global::System.Int32 iBottomLine, global::System.Int32 iBottomCol, out global::System.String pbstrText) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetBuffer(global::Microsoft.VisualStudio.TextManager.Interop.IVsTextLines pBuffer) { throw new global::System.NotSupportedException(); }
        public global::System.IntPtr GetWindowHandle() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetScrollInfo(global::System.Int32 iBar, out global::System.Int32 piMinUnit, out global::System.Int32 piMaxUnit, out global::System.Int32 piVisibleUnits, out global::System.Int32 piFirstVisibleUnit) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetScrollPosition(global::System.Int32 iBar, global::System.Int32 iFirstVisibleUnit) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 RemoveCommandFilter(global::Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget pCmdTarg) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 UpdateCompletionStatus(global::Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet pCompSet, global::System.UInt32 dwFlags) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 UpdateTipWindow(global::Microsoft.VisualStudio.TextManager.Interop.IVsTipWindow pTipWindow, global::System.UInt32 dwFlags) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetWordExtent(global::System.Int32 iLine, global::System.Int32 iCol, global::System.UInt32 dwFlags, global::Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pSpan) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 RestrictViewRange(global::System.Int32 iMinLine, global::System.Int32 iMaxLine, global::Microsoft.VisualStudio.TextManager.Interop.IVsViewRangeClient pClient) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReplaceTextOnLine(global::System.Int32 iLine, global::System.Int32 iStartCol, global::System.Int32 iCharsToReplace, global::System.String pszNewText, global::System.Int32 iNewLen) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetNearestPosition(global::System.Int32 iLine, global::System.Int32 iCol, out global::System.Int32 piPos, out global::System.Int32 piVirtualSpaces) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 UpdateViewFrameCaption() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CenterColumns(global::System.Int32 iLine, global::System.Int32 iLeftCol, global::System.Int32 iColCount) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 PositionCaretForEditing(global::System.Int32 iLine, global::System.Int32 cIndentLevels) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetPointOfLineColumn(global::System.Int32 iLine, global::System.Int32 iCol, global::Microsoft.VisualStudio.OLE.Interop.POINT[] ppt) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetLineHeight(out global::System.Int32 piLineHeight) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 HighlightMatchingBrace(global::System.UInt32 dwFlags, global::System.UInt32 cSpans, global::Microsoft.VisualStudio.TextManager.Interop.TextSpan[] rgBaseSpans) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SendExplicitFocus() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetTopLine(global::System.Int32 iBaseLine) { throw new global::System.NotSupportedException(); }
    }
}
