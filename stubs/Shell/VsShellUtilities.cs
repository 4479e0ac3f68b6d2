// Stand-in for Microsoft.VisualStudio.Shell.VsShellUtilities: message boxes go to the host's
// SVsUIShell, documents open through its SVsUIShellOpenDocument and the opened frame's view, a
// debug launch goes to its SVsShellDebugger.
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public static class VsShellUtilities
    {
        /// <summary>Shows a message box through the host's UI shell; returns the button pressed,
        /// or 0 when there is no shell.</summary>
        public static int ShowMessageBox(IServiceProvider serviceProvider, string message, string title,
            OLEMSGICON icon, OLEMSGBUTTON msgButton, OLEMSGDEFBUTTON defaultButton)
        {
            var Shell = serviceProvider == null ? null : serviceProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;
            if (Shell == null)
            {
                Console.WriteLine(title + ": " + message);
                return 0;
            }
            Guid Empty = Guid.Empty;
            int Result;
            ErrorHandler.ThrowOnFailure(Shell.ShowMessageBox(0, ref Empty, title, message, null, 0, msgButton, defaultButton, icon, 0, out Result));
            return Result;
        }

        /// <summary>Hands one debug target to the host's debugger (IVsDebugger.LaunchDebugTargets),
        /// written by ComStructure since Mono cannot marshal its BSTR fields.</summary>
        public static void LaunchDebugger(IServiceProvider serviceProvider, VsDebugTargetInfo info)
        {
            var Debugger = (IVsDebugger)serviceProvider.GetService(typeof(SVsShellDebugger));
            IntPtr Target = Marshal.AllocCoTaskMem((int)info.cbSize);
            try
            {
                ComStructure.Write(info, Target);
                ErrorHandler.ThrowOnFailure(Debugger.LaunchDebugTargets(1, Target));
            }
            finally
            {
                ComStructure.Free<VsDebugTargetInfo>(Target);
                Marshal.FreeCoTaskMem(Target);
            }
        }

        /// <summary>Whether an extensibility object (the host's IVsExtensibility) is running an
        /// automation function; false when the host has none.</summary>
        public static bool IsInAutomationFunction(IServiceProvider serviceProvider)
        {
            var Extensibility = serviceProvider == null ? null : serviceProvider.GetService(typeof(EnvDTE.IVsExtensibility)) as EnvDTE.IVsExtensibility;
            return Extensibility != null && Extensibility.IsInAutomationFunction() != 0;
        }

        public static void OpenDocument(IServiceProvider provider, string fullPath)
        {
            IVsUIHierarchy Hierarchy;
            uint ItemID;
            IVsWindowFrame Frame;
            IVsTextView View;
            OpenDocument(provider, fullPath, Guid.Empty, out Hierarchy, out ItemID, out Frame, out View);
        }

        public static void OpenDocument(IServiceProvider provider, string fullPath, Guid logicalView,
            out IVsUIHierarchy hierarchy, out uint itemID, out IVsWindowFrame windowFrame, out IVsTextView view)
        {
            hierarchy = null;
            itemID = 0;
            windowFrame = null;
            view = null;
            var Opener = provider == null ? null : provider.GetService(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
            if (Opener == null)
                return;
            Microsoft.VisualStudio.OLE.Interop.IServiceProvider Site;
            ErrorHandler.ThrowOnFailure(Opener.OpenDocumentViaProject(fullPath, ref logicalView, out Site, out hierarchy, out itemID, out windowFrame));
            if (windowFrame == null)
                return;
            windowFrame.Show();
            object DocView;
            windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out DocView);
            view = DocView as IVsTextView;
            var CodeWindow = DocView as IVsCodeWindow;
            if (view == null && CodeWindow != null)
                CodeWindow.GetPrimaryView(out view);
        }
    }
}
