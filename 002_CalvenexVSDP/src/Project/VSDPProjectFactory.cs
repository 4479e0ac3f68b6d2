/*
 * Creates VSDPProject nodes for the project system under this class's GUID; each new project is
 * bound to the owning package and sited with the package's OLE service provider before it is
 * returned.
 */
namespace Calvenex.VSDP.Project
{
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.Project;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio.Shell;
    using System.Windows.Forms;

    [Guid("86D9DD12-F393-40CA-816E-7DF87B8D3DD3")]
    public class VSDPProjectFactory : ProjectFactory
    {
		/// <summary>
		/// Kept as the typed package so CreateProject can hand it to each new project.
		/// </summary>
		private VSDPPackage Owner;

        public VSDPProjectFactory(VSDPPackage package)
            : base(package)
        {
			this.Owner = package;
        }

        #region overriden methods

        /// <summary>
        /// Creates the project.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        protected override ProjectNode CreateProject()
        {
            VSDPProject project = new VSDPProject(Owner);
			// The package is asked, through its System.IServiceProvider side, for the OLE
			// IServiceProvider that SetSite takes.
			project.SetSite((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)((System.IServiceProvider)this.Owner).GetService(typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider)));
            return project;
        }

        #endregion
    }
}
