// Stand-in for Visual Studio's registries of packages' factories and of creatable classes: project
// factories registered by project type (SVsRegisterProjectTypes), editor factories by editor type
// (SVsRegisterEditors; each is sited with the host when registered) and the local registry
// (SLocalRegistry) that creates the editor's own classes by class id: a text buffer
// (VsTextBufferClass) and a code window (VsCodeWindowClass).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VsHost
{
    public class HostRegistry : IVsRegisterProjectTypes, IVsRegisterEditors, ILocalRegistry
    {
        /// <summary>REGDB_E_CLASSNOTREG: no such class is registered.</summary>
        private const int ClassNotRegistered = unchecked((int)0x80040154);
        private readonly Host Host;
        private uint LastCookie;
        public readonly Dictionary<Guid, IVsProjectFactory> ProjectFactories = new Dictionary<Guid, IVsProjectFactory>();
        public readonly Dictionary<Guid, IVsEditorFactory> EditorFactories = new Dictionary<Guid, IVsEditorFactory>();

        public HostRegistry(Host Host)
        {
            this.Host = Host;
        }

        public int RegisterProjectType(ref Guid rguidProjType, IVsProjectFactory pVsPF, out uint pdwCookie)
        {
            ProjectFactories[rguidProjType] = pVsPF;
            pdwCookie = ++LastCookie;
            return pVsPF.SetSite(Host);
        }

        public int RegisterEditor(ref Guid rguidEditor, IVsEditorFactory pVsPF, out uint pdwCookie)
        {
            EditorFactories[rguidEditor] = pVsPF;
            pdwCookie = ++LastCookie;
            return pVsPF.SetSite(Host);
        }

        /// <summary>Creates a text buffer or a code window of the host's editor and hands it out;
        /// other classes are not registered here.</summary>
        public int CreateInstance(Guid clsid, object punkOuter, ref Guid riid, uint dwFlags, out IntPtr ppvObj)
        {
            ppvObj = IntPtr.Zero;
            object Instance;
            if (clsid == typeof(VsTextBufferClass).GUID)
                Instance = new HostTextLines(Host);
            else if (clsid == typeof(VsCodeWindowClass).GUID)
                Instance = new HostCodeWindow(Host);
            else
                return ClassNotRegistered;
            // The object's IUnknown stands for the asked interface: its caller turns it back into
            // the object (Marshal.GetObjectForIUnknown), and Mono cannot build the native vtable of
            // these interfaces that a QueryInterface would need.
            ppvObj = Marshal.GetIUnknownForObject(Instance);
            return VSConstants.S_OK;
        }

        public int UnregisterProjectType(uint dwCookie) { throw new NotSupportedException(); }
        public int UnregisterEditor(uint dwCookie) { throw new NotSupportedException(); }
        public global::System.Int32 GetTypeLibOfClsid(global::System.Guid clsid, out global::System.Runtime.InteropServices.ComTypes.ITypeLib pptLib) { throw new global::System.NotSupportedException(); }
        public global::System.Int32 GetClassObjectOfClsid(ref global::System.Guid clsid, global::System.UInt32 dwFlags, global::System.IntPtr lpReserved, ref global::System.Guid riid, out global::System.IntPtr ppvClassObject) { throw new global::System.NotSupportedException(); }
    }
}
