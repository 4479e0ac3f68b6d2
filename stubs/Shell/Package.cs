// Stand-in for Microsoft.VisualStudio.Shell.Package: the base of a VSPackage. SetSite makes the
// host's provider the global one; Initialize is what a package overrides to start its parts.
// Editor factories are registered with the host's SVsRegisterEditors; CreateInstance asks the
// host's local registry (SLocalRegistry) for the object of a class id, as a COM creation would.
using System;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public abstract class Package : System.IServiceProvider
    {
        private ServiceProvider Provider;

        public static object GetGlobalService(Type serviceType)
        {
            return ServiceProvider.GlobalProvider == null ? null : ServiceProvider.GlobalProvider.GetService(serviceType);
        }

        protected virtual void Initialize()
        {
        }

        /// <summary>Registers the factory under its class GUID with the host's SVsRegisterEditors.</summary>
        protected void RegisterEditorFactory(IVsEditorFactory factory)
        {
            var Registry = (IVsRegisterEditors)GetService(typeof(SVsRegisterEditors));
            Guid EditorType = factory.GetType().GUID;
            uint Cookie;
            ErrorHandler.ThrowOnFailure(Registry.RegisterEditor(ref EditorType, factory, out Cookie));
        }

        /// <summary>Creates the object of class clsid through the host's local registry and returns
        /// it as interface iid; null when the registry does not know the class.</summary>
        public object CreateInstance(ref Guid clsid, ref Guid iid, Type type)
        {
            var Registry = (ILocalRegistry)GetService(typeof(SLocalRegistry));
            IntPtr Unknown;
            if (Registry == null || ErrorHandler.Failed(Registry.CreateInstance(clsid, null, ref iid, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out Unknown)))
                return null;
            return ComStructure.TakeObject(Unknown);
        }

        protected virtual object GetService(Type serviceType)
        {
            return Provider == null ? null : Provider.GetService(serviceType);
        }

        object System.IServiceProvider.GetService(Type serviceType)
        {
            return GetService(serviceType);
        }

        public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
        {
            Provider = new ServiceProvider(psp);
            ServiceProvider.GlobalProvider = Provider;
            Initialize();
            return VSConstants.S_OK;
        }
    }
}
