// Stand-in for Microsoft.VisualStudio.VSConstants and Microsoft.VisualStudio.ErrorHandler from
// Visual Studio's shell framework: only the constants and helpers this project uses. Command ids
// and GUIDs only need to agree between the package and the stand-in host.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio
{
    /// <summary>
    /// Holds HRESULT codes, item ids, command ids and GUIDs under the shell's names; ErrorHandler
    /// counts any non-negative HRESULT, S_FALSE included, as success, and ThrowOnFailure throws
    /// only for negative ones, returning the code otherwise.
    /// </summary>
    public static class VSConstants
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int VS_E_UNSUPPORTEDFORMAT = unchecked((int)0x80041FEB);
        public const int VS_E_INCOMPATIBLEDOCDATA = unchecked((int)0x80041FEA);
        public const uint CEF_OPENFILE = 0x00000002;
        public const uint CEF_SILENT = 0x00000004;
        public const uint VSITEMID_NIL = 0xFFFFFFFF;
        public const uint VSITEMID_ROOT = 0xFFFFFFFE;

        public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-c000-000000000046");
        public static readonly Guid VSStd2K = CMDSETID.StandardCommandSet2K_guid;

        public static readonly Guid GUID_SolutionPage = new Guid("2a6eb6d4-7b14-4a4c-9b2e-6f2d0a8c1e01");

        public static class OutputWindowPaneGuid
        {
            public static readonly Guid GeneralPane_guid = new Guid("3c24d581-5591-4884-a571-9fe89915cd64");
            public static readonly Guid BuildOutputPane_guid = new Guid("1bd8a850-02d1-11d1-bee7-00a0c913d1f8");
        }

        public static class CMDSETID
        {
            public static readonly Guid StandardCommandSet97_guid = new Guid("5efc7975-14bc-11cf-9b2b-00aa00573819");
            public static readonly Guid StandardCommandSet2K_guid = new Guid("1496a755-94de-11d0-8c3f-00c04fc2aae2");
        }

        public static class LOGVIEWID
        {
            public static readonly Guid Primary_guid = Guid.Empty;
        }

        public static class VsEditorFactoryGuid
        {
            public static readonly Guid TextEditor_guid = new Guid("8b382828-6202-11d1-8870-0000f87579d2");
        }

        public static class DebugEnginesGuids
        {
            public static readonly Guid ManagedAndNative_guid = new Guid("92ef0900-2251-11d2-b72e-0000f87572ef");
        }

        /// <summary>The editor commands the project's filters handle.</summary>
        public enum VSStd2KCmdID : uint
        {
            TYPECHAR = 1,
            BACKSPACE = 2,
            RETURN = 3,
            TAB = 4,
            DELETE = 6,
            AUTOCOMPLETE = 105,
            COMPLETEWORD = 112
        }

        /// <summary>The shell commands the project's filters handle.</summary>
        public enum VSStd97CmdID : uint
        {
            GotoDefn = 935,
            AddClass = 1094
        }
    }

    /// <summary>HRESULT helpers.</summary>
    public static class ErrorHandler
    {
        public static bool Succeeded(int hr)
        {
            return hr >= 0;
        }

        public static bool Failed(int hr)
        {
            return hr < 0;
        }

        public static int ThrowOnFailure(int hr)
        {
            if (Failed(hr))
                Marshal.ThrowExceptionForHR(hr);
            return hr;
        }
    }
}
