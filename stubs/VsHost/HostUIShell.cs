// Stand-in for Visual Studio's UI shell (SVsUIShell): a message box prints its title and text on
// the console and is answered at once with its default button. Nothing else of the shell is
// called by the project.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VsHost
{
    public class HostUIShell : IVsUIShell
    {
        // The buttons of each OLEMSGBUTTON layout, left to right, as dialog results
        // (IDOK 1, IDCANCEL 2, IDABORT 3, IDRETRY 4, IDIGNORE 5, IDYES 6, IDNO 7).
        private static readonly int[][] Buttons =
        {
            new[] { 1 },        // OK
            new[] { 1, 2 },     // OK, Cancel
            new[] { 3, 4, 5 },  // Abort, Retry, Ignore
            new[] { 6, 7, 2 },  // Yes, No, Cancel
            new[] { 6, 7 },     // Yes, No
            new[] { 4, 2 }      // Retry, Cancel
        };

        public int ShowMessageBox(uint dwCompRole, ref Guid rclsidComp, string pszTitle, string pszText, string pszHelpFile, uint dwHelpContextID, OLEMSGBUTTON msgbtn, OLEMSGDEFBUTTON msgdefbtn, OLEMSGICON msgicon, int fSysAlert, out int pnResult)
        {
            Console.WriteLine("[Message box] " + pszTitle + ": " + pszText);
            // Visual Studio shows a modal dialog and returns whichever button the user picks. Here
            // the answer is taken from the layout's row of Buttons, at the index of the default
            // button, so the icon, help file, help context and system-alert flag have no effect.
            // For example, a Yes/No/Cancel box (layout 3) with the second button as default gives
            // 7, IDNO.
            pnResult = Buttons[(int)msgbtn][(int)msgdefbtn];
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Each remaining member throws NotSupportedException, where Visual Studio's shell carries
        /// out the call. A caller that reaches one of them here fails with an exception instead of
        /// getting an HRESULT back.
        /// </summary>
        public global::System.Int32 GetToolWindowEnum(out global::Microsoft.VisualStudio.Shell.Interop.IEnumWindowFrames ppenum) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetDocumentWindowEnum(out global::Microsoft.VisualStudio.Shell.Interop.IEnumWindowFrames ppenum) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 FindToolWindow(global::System.UInt32 grfFTW, ref global::System.Guid rguidPersistenceSlot, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CreateToolWindow(global::System.UInt32 grfCTW, global::System.UInt32 dwToolWindowId, global::System.Object punkTool, ref global::System.Guid rclsidTool, ref global::System.Guid rguidPersistenceSlot, ref global::System.Guid rguidAutoActivate, global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp, global::System.String pszCaption, global::System.Int32[] pfDefaultPosition, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CreateDocumentWindow(global::System.UInt32 grfCDW, global::System.String pszMkDocument, global::Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy pUIH, global::System.UInt32 itemid, global::System.IntPtr punkDocView, global::System.IntPtr punkDocData, ref global::System.Guid rguidEditorType, global::System.String pszPhysicalView, ref global::System.Guid rguidCmdUI, global::Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp, global::System.String pszOwnerCaption, global::System.String pszEditorCaption, global::System.Int32[] pfDefaultPosition, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetErrorInfo(global::System.Int32 hr, global::System.String pszDescription, global::System.UInt32 dwReserved, global::System.String pszHelpKeyword, global::System.String pszSource) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ReportErrorInfo(global::System.Int32 hr) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetDialogOwnerHwnd(out global::System.IntPtr phwnd) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 EnableModeless(global::System.Int32 fEnable) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SaveDocDataToFile(global::Microsoft.VisualStudio.Shell.Interop.VSSAVEFLAGS grfSave, global::System.Object pPersistFile, global::System.String pszUntitledPath, out global::System.String pbstrDocumentNew, out global::System.Int32 pfCanceled) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetupToolbar(global::System.IntPtr hwnd, global::Microsoft.VisualStudio.Shell.Interop.IVsToolWindowToolbar ptwt, out global::Microsoft.VisualStudio.Shell.Interop.IVsToolWindowToolbarHost pptwth) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetForegroundWindow() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 TranslateAcceleratorAsACmd(global::Microsoft.VisualStudio.OLE.Interop.MSG[] pMsg) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 UpdateCommandUI(global::System.Int32 fImmediateUpdate) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 UpdateDocDataIsDirtyFeedback(global::System.UInt32 docCookie, global::System.Int32 fDirty) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 RefreshPropertyBrowser(global::System.Int32 dispid) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetWaitCursor() { throw new global::System.NotSupportedException(); }
        public global::System.Int32 PostExecCommand(ref global::System.Guid pguidCmdGroup, global::System.UInt32 nCmdID, global::System.UInt32 nCmdexecopt, ref global::System.Object pvaIn) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 ShowContextMenu(global::System.UInt32 dwCompRole, ref global::System.Guid rclsidActive, global::System.Int32 nMenuId, global::Microsoft.VisualStudio.Shell.Interop.POINTS[] pos, global::Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget pCmdTrgtActive) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetMRUComboText(ref global::System.Guid pguidCmdGroup, global::System.UInt32 dwCmdID, global::System.String lpszText, global::System.Int32 fAddToList) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetToolbarVisibleInFullScreen(global::System.Guid[] pguidCmdGroup, global::System.UInt32 dwToolbarId, global::System.Int32 fVisibleInFullScreen) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 FindToolWindowEx(global::System.UInt32 grfFTW, ref global::System.Guid rguidPersistenceSlot, global::System.UInt32 dwToolWinId, out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetAppName(out global::System.String pbstrAppName) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetVSSysColor(global::Microsoft.VisualStudio.Shell.Interop.VSSYSCOLOR dwSysColIndex, out global::System.UInt32 pdwRGBval) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 SetMRUComboTextW(global::System.Guid[] pguidCmdGroup, global::System.UInt32 dwCmdID, global::System.String pwszText, global::System.Int32 fAddToList) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 PostSetFocusMenuCommand(ref global::System.Guid pguidCmdGroup, global::System.UInt32 nCmdID) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetCurrentBFNavigationItem(out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame, out global::System.String pbstrData, out global::System.Object ppunk) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 AddNewBFNavigationItem(global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame pWindowFrame, global::System.String bstrData, global::System.Object punk, global::System.Int32 fReplaceCurrent) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 OnModeChange(global::Microsoft.VisualStudio.Shell.Interop.DBGMODE dbgmodeNew) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetErrorInfo(out global::System.String pbstrErrText) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetOpenFileNameViaDlg(global::Microsoft.VisualStudio.Shell.Interop.VSOPENFILENAMEW[] pOpenFileName) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetSaveFileNameViaDlg(global::Microsoft.VisualStudio.Shell.Interop.VSSAVEFILENAMEW[] pSaveFileName) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetDirectoryViaBrowseDlg(global::Microsoft.VisualStudio.Shell.Interop.VSBROWSEINFOW[] pBrowse) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 CenterDialogOnWindow(global::System.IntPtr hwndDialog, global::System.IntPtr hwndParent) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetPreviousBFNavigationItem(out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame, out global::System.String pbstrData, out global::System.Object ppunk) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetNextBFNavigationItem(out global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame, out global::System.String pbstrData, out global::System.Object ppunk) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetURLViaDlg(global::System.String pszDlgTitle, global::System.String pszStaticLabel, global::System.String pszHelpTopic, out global::System.String pbstrURL) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 RemoveAdjacentBFNavigationItem(global::Microsoft.VisualStudio.Shell.Interop.RemoveBFDirection rdDir) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 RemoveCurrentNavigationDupes(global::Microsoft.VisualStudio.Shell.Interop.RemoveBFDirection rdDir) { throw new global::System.NotSupportedException(); }
    }
}
