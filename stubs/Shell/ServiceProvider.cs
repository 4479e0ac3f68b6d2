// Stand-in for Visual Studio's managed shell layer (Microsoft.VisualStudio.Shell): the service
// provider, the package base class and the global service lookup. The real assemblies need WPF
// and Visual Studio's threading at run time; this one only hands on to the provider the host
// sites the package with.
using System;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>The editor's import of the host's service provider.</summary>
    public interface SVsServiceProvider : IServiceProvider
    {
    }

    /// <summary>Wraps the host's provider; GlobalProvider is the one handed to Package.SetSite.</summary>
    public class ServiceProvider : SVsServiceProvider
    {
        private object Site;

        public ServiceProvider(Microsoft.VisualStudio.OLE.Interop.IServiceProvider Site)
        {
            this.Site = Site;
        }

        public ServiceProvider(IServiceProvider Site)
        {
            this.Site = Site;
        }

        /// <summary>Null until a package is sited.</summary>
        public static ServiceProvider GlobalProvider { get; internal set; }

        public object GetService(Type serviceType)
        {
            var Managed = Site as IServiceProvider;
            return Managed == null ? null : Managed.GetService(serviceType);
        }
    }
}
