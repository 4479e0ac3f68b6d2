// Stand-in for Microsoft.VisualStudio.Shell.Package: the base of a VSPackage. SetSite makes the
// host's provider the global one; Initialize is what a package overrides to start its parts.
using System;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public abstract class Package : IVsPackage, System.IServiceProvider
    {
        private ServiceProvider Provider;

        public static object GetGlobalService(Type serviceType)
        {
            return ServiceProvider.GlobalProvider == null ? null : ServiceProvider.GlobalProvider.GetService(serviceType);
        }

        protected virtual void Initialize()
        {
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

        public int QueryClose(out int pfCanClose) { pfCanClose = 1; return VSConstants.S_OK; }
        public int Close() { return VSConstants.S_OK; }
        public int GetAutomationObject(string pszPropName, out object ppDisp) { ppDisp = null; return VSConstants.E_NOTIMPL; }
        public int CreateTool(ref Guid rguidPersistenceSlot) { return VSConstants.E_NOTIMPL; }
        public int ResetDefaults(uint grfFlags) { return VSConstants.S_OK; }
        public int GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage) { return VSConstants.E_NOTIMPL; }
    }
}
