// Stand-in for Visual Studio itself, the host: its service provider. A package is sited with this
// provider as Visual Studio sites a package on load (Package.SetSite), which makes it the global
// provider of the Shell stand-in. It serves the output window, the UI shell and the error list.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VsHost
{
    public class Host : IServiceProvider, Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
        private readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public Host()
        {
            Services.Add(typeof(SVsOutputWindow), new HostOutputWindow());
            Services.Add(typeof(SVsUIShell), new HostUIShell());
            Services.Add(typeof(IErrorListWindow), new HostErrorList());
        }

        /// <summary>Sites the package with this provider, as Visual Studio does when it loads a
        /// package; the package's Initialize runs from there.</summary>
        public void Load(Package Package)
        {
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(Package.SetSite(this));
        }

        public object GetService(Type serviceType)
        {
            object Service;
            return Services.TryGetValue(serviceType, out Service) ? Service : null;
        }

        int Microsoft.VisualStudio.OLE.Interop.IServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            throw new NotSupportedException();
        }
    }
}
