/*
 * Supplies the project's build configurations: each configuration name yields a VSDPConfig bound
 * to the owning project, and both platform queries answer from one fixed list, so x86 is the only
 * platform offered.
 */
namespace Calvenex.VSDP
{
    using Microsoft.VisualStudio.Project;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Calvenex.VSDP.Build;
    using VSConstants = Microsoft.VisualStudio.VSConstants;
    using IVsHierarchy = Microsoft.VisualStudio.Shell.Interop.IVsHierarchy;

	/// <summary>
    /// Provides access to project configuration.
    /// </summary>
    [ComVisible(true)]
    [CLSCompliant(false)]
    public class VSDPConfigProvider : ConfigProvider
    {
		/// <summary>
		/// One entry, so GetPlatforms reports one name; a string added here widens both queries at
		/// once.
		/// </summary>
		static readonly string[] SupportedPlatforms = new string[] { "x86" };
        #region ctors

        public VSDPConfigProvider(ProjectNode Project)
            : base(Project)
        { }

        #endregion

        #region overriden methods

        /// <summary>
        /// Creates the config for a specific configuration.
        /// </summary>
        /// <param name="configName">The config name.</param>
        /// <returns>A configuration objects.</returns>
        protected override ProjectConfig CreateProjectConfiguration(string configName)
        {
			return new VSDPConfig(this.ProjectMgr, configName);
        }

		/// <summary>
		/// Both queries read SupportedPlatforms, so the supported names and the listed names always
		/// match.
		/// </summary>
		public override int GetSupportedPlatformNames(uint celt, string[] names, uint[] actual)
		{
			return GetPlatforms(celt, names, actual, SupportedPlatforms);
		}
		public override int GetPlatformNames(uint celt, string[] names, uint[] actual)
		{
			return GetPlatforms(celt, names, actual, SupportedPlatforms);
		}

        #endregion
    }
}
