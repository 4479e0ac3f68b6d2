// Stand-in for Visual Studio's debugger (SVsShellDebugger, IVsDebugger): launching a debug target
// starts the program as a debugger with no breakpoints would. It runs in its working folder to the
// end; what it writes is shown as its console window would show it, and its exit code goes to the
// Debug output pane. No debug engine runs here, so the engine the target asks for (Mago, or the
// native one that cv2pdb's converted symbols are for) is only named.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VsHost
{
    public class HostDebugger : IVsDebugger
    {
        /// <summary>Visual Studio's Debug output pane.</summary>
        public static readonly Guid DebugPane = new Guid("fc076020-078a-11d1-a7df-00a0c9110051");

        private readonly IServiceProvider Host;

        public HostDebugger(IServiceProvider Host)
        {
            this.Host = Host;
        }

        /// <summary>
        /// Unlike Visual Studio, which returns once the targets are launched and also handles other
        /// launch operations, this stub runs only DLO_CreateProcess targets, returns E_NOTIMPL for
        /// any other kind, and blocks until each target has exited in turn.
        /// </summary>
        public int LaunchDebugTargets(uint cTargets, IntPtr rgDebugTargetInfo)
        {
            int Size = Marshal.SizeOf(typeof(VsDebugTargetInfo));
            for (int i = 0; i < cTargets; i++)
            {
                var Info = Microsoft.VisualStudio.Shell.ComStructure.Read<VsDebugTargetInfo>(rgDebugTargetInfo + i * Size);
                if (Info.dlo != DEBUG_LAUNCH_OPERATION.DLO_CreateProcess)
                    return VSConstants.E_NOTIMPL;
                int Result = Run(Info);
                if (Result != VSConstants.S_OK)
                    return Result;
            }
            return VSConstants.S_OK;
        }

        private int Run(VsDebugTargetInfo Info)
        {
            var Pane = GetDebugPane();
            Pane.OutputString("Launching '" + Info.bstrExe + "' in '" + Info.bstrCurDir + "' (debug engine " + Info.clsidCustom.ToString("B") + ", not served here: no breakpoints)." + Environment.NewLine);
            var Program = new Process();
            Program.StartInfo.FileName = Info.bstrExe;
            Program.StartInfo.Arguments = Info.bstrArg ?? "";
            Program.StartInfo.WorkingDirectory = Info.bstrCurDir;
            Program.StartInfo.UseShellExecute = false;
            Program.StartInfo.RedirectStandardOutput = true;
            Program.StartInfo.RedirectStandardError = true;
            var Output = new System.Collections.Generic.List<string>();
            DataReceivedEventHandler OnLine = (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            Program.OutputDataReceived += OnLine;
            Program.ErrorDataReceived += OnLine;
            try
            {
                Program.Start();
            }
            catch (Exception e)
            {
                Pane.OutputString("Unable to start program '" + Info.bstrExe + "': " + e.Message + Environment.NewLine);
                return VSConstants.E_FAIL;
            }
            Program.BeginOutputReadLine();
            Program.BeginErrorReadLine();
            Program.WaitForExit();
            // Standard output and error lines share one list in arrival order, and they reach the
            // console only after the program has exited, not while it runs.
            foreach (string Line in Output)
                Console.WriteLine(Line);
            Pane.OutputString("The program '" + Info.bstrExe + "' has exited with code " + Program.ExitCode + " (0x" + Program.ExitCode.ToString("x") + ")." + Environment.NewLine);
            return VSConstants.S_OK;
        }

        private IVsOutputWindowPane GetDebugPane()
        {
            var Window = (IVsOutputWindow)Host.GetService(typeof(SVsOutputWindow));
            Guid Id = DebugPane;
            IVsOutputWindowPane Pane;
            if (Window.GetPane(ref Id, out Pane) != VSConstants.S_OK || Pane == null)
            {
                Window.CreatePane(ref Id, "Debug", 1, 0);
                Window.GetPane(ref Id, out Pane);
            }
            return Pane;
        }

        /// <summary>
        /// These members throw NotSupportedException in this stub, whereas Visual Studio's debugger
        /// implements them and returns HRESULTs.
        /// </summary>
        public int GetMode(DBGMODE[] pdbgmode) { throw new NotSupportedException(); }
        public int AdviseDebuggerEvents(IVsDebuggerEvents pSink, out uint pdwCookie) { throw new NotSupportedException(); }
        public int UnadviseDebuggerEvents(uint dwCookie) { throw new NotSupportedException(); }
        public int GetDataTipValue(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines pTextBuf, Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pTS, string pszExpression, out string pbstrValue) { throw new NotSupportedException(); }
        public int QueryStatusForTextPos(VsTextPos[] pTextPos, ref Guid pguidCmdGroup, uint cCmds, Microsoft.VisualStudio.OLE.Interop.OLECMD[] prgCmds, IntPtr pCmdText) { throw new NotSupportedException(); }
        public int ExecCmdForTextPos(VsTextPos[] pTextPos, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut) { throw new NotSupportedException(); }
        public int AdviseDebugEventCallback(object punkDebuggerEvents) { throw new NotSupportedException(); }
        public int UnadviseDebugEventCallback(object punkDebuggerEvents) { throw new NotSupportedException(); }
        public int InsertBreakpointByName(ref Guid guidLanguage, string pszCodeLocationText) { throw new NotSupportedException(); }
        public int RemoveBreakpointsByName(ref Guid guidLanguage, string pszCodeLocationText) { throw new NotSupportedException(); }
        public int ToggleBreakpointByName(ref Guid guidLanguage, string pszCodeLocationText) { throw new NotSupportedException(); }
        public int IsBreakpointOnName(ref Guid guidLanguage, string pszCodeLocationText, out int pfIsBreakpoint) { throw new NotSupportedException(); }
        public int ParseFileRedirection(string pszArgs, out string pbstrArgsProcessed, out IntPtr phStdInput, out IntPtr phStdOutput, out IntPtr phStdError) { throw new NotSupportedException(); }
        public int GetENCUpdate(out object ppUpdate) { throw new NotSupportedException(); }
        public int AllowEditsWhileDebugging(ref Guid guidLanguageService) { throw new NotSupportedException(); }
    }
}
