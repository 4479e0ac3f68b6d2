// Stand-in for the managed project framework's configurations (Microsoft.VisualStudio.Project):
// ConfigProvider lists a project's configurations and platforms from its project file and hands
// out one ProjectConfig per configuration; a ProjectConfig gets and sets that configuration's
// properties, and builds, cleans and launches it for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    public class ConfigProvider : IVsCfgProvider2
    {
        private readonly Dictionary<string, ProjectConfig> Configs = new Dictionary<string, ProjectConfig>(StringComparer.OrdinalIgnoreCase);

        public ConfigProvider(ProjectNode manager)
        {
            ProjectMgr = manager;
        }

        public ProjectNode ProjectMgr { get; private set; }

        protected virtual ProjectConfig CreateProjectConfiguration(string configName)
        {
            return new ProjectConfig(ProjectMgr, configName);
        }

        /// <summary>The configuration of that name, made once.</summary>
        public ProjectConfig GetProjectConfiguration(string configName)
        {
            ProjectConfig Config;
            if (!Configs.TryGetValue(configName, out Config))
                Configs[configName] = Config = CreateProjectConfiguration(configName);
            return Config;
        }

        /// <summary>The COM way of returning a list: with no room (celt 0) only the count goes to
        /// actual[0]; otherwise up to celt names are copied and their count goes to actual[0].</summary>
        protected static int GetPlatforms(uint celt, string[] names, uint[] actual, string[] platforms)
        {
            return CopyNames(celt, names, actual, platforms);
        }

        private static int CopyNames(uint celt, string[] names, uint[] actual, IList<string> all)
        {
            uint Count = (uint)all.Count;
            if (celt == 0 || names == null)
            {
                if (actual != null && actual.Length > 0)
                    actual[0] = Count;
                return VSConstants.S_OK;
            }
            uint Copied = Math.Min(celt, Math.Min(Count, (uint)names.Length));
            for (int i = 0; i < Copied; i++)
                names[i] = all[i];
            if (actual != null && actual.Length > 0)
                actual[0] = Copied;
            return VSConstants.S_OK;
        }

        private List<string> ConfigurationNames
        {
            get { return ProjectMgr.BuildProject.GetConfigurationNames().ToList(); }
        }

        public virtual int GetCfgOfName(string pszCfgName, string pszPlatformName, out IVsCfg ppCfg)
        {
            ppCfg = ConfigurationNames.Contains(pszCfgName, StringComparer.OrdinalIgnoreCase) ? GetProjectConfiguration(pszCfgName) : null;
            return ppCfg == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }

        /// <summary>
        /// These throw NotSupportedException in this stub, whereas the MPF ConfigProvider lists the
        /// configuration and platform names, and adds, deletes and renames configurations.
        /// </summary>
        public virtual int GetCfgNames(uint celt, string[] rgbstr, uint[] pcActual) { throw new NotSupportedException(); }
        public virtual int GetPlatformNames(uint celt, string[] rgbstr, uint[] pcActual) { throw new NotSupportedException(); }
        public virtual int GetSupportedPlatformNames(uint celt, string[] rgbstr, uint[] pcActual) { throw new NotSupportedException(); }
        public virtual int GetCfgs(uint celt, IVsCfg[] rgpcfg, uint[] pcActual, uint[] prgfFlags) { throw new NotSupportedException(); }
        public virtual int AddCfgsOfCfgName(string pszCfgName, string pszCloneCfgName, int fPrivate) { throw new NotSupportedException(); }
        public virtual int DeleteCfgsOfCfgName(string pszCfgName) { throw new NotSupportedException(); }
        public virtual int RenameCfgsOfCfgName(string pszOldName, string pszNewName) { throw new NotSupportedException(); }
        public virtual int AddCfgsOfPlatformName(string pszPlatformName, string pszClonePlatformName) { throw new NotSupportedException(); }
        public virtual int DeleteCfgsOfPlatformName(string pszPlatformName) { throw new NotSupportedException(); }
        public virtual int GetCfgProviderProperty(int propid, out object pvar) { throw new NotSupportedException(); }
        /// <summary>
        /// This stub keeps no sink and always returns cookie 0; the MPF class stores the sink and
        /// returns a cookie for it.
        /// </summary>
        public virtual int AdviseCfgProviderEvents(IVsCfgProviderEvents pCPE, out uint pdwCookie) { pdwCookie = 0; return VSConstants.S_OK; }
        public virtual int UnadviseCfgProviderEvents(uint dwCookie) { return VSConstants.S_OK; }
    }

    public class ProjectConfig : IVsDebuggableProjectCfg
    {
        private BuildableProjectConfig Buildable;

        public ProjectConfig(ProjectNode project, string configName)
        {
            ProjectMgr = project;
            ConfigName = configName;
        }

        public ProjectNode ProjectMgr { get; private set; }
        public string ConfigName { get; private set; }

        /// <summary>The property's value in this configuration; null when the file lacks it.</summary>
        public virtual string GetConfigurationProperty(string propertyName, bool resetCache)
        {
            // resetCache is ignored here; the MPF class caches the configuration's evaluated
            // properties and reloads them when resetCache is true.
            return ProjectMgr.BuildProject.GetPropertyValue(propertyName, ConfigName);
        }

        /// <summary>Sets the property for this configuration only; the file is written on Save.</summary>
        public virtual void SetConfigurationProperty(string propertyName, string propertyValue)
        {
            ProjectMgr.BuildProject.SetConfigurationProperty(ConfigName, propertyName, propertyValue);
        }

        /// <summary>Starting the configuration's output is the project's own business.</summary>
        public virtual int DebugLaunch(uint grfLaunch)
        {
            return VSConstants.E_NOTIMPL;
        }

        public virtual int QueryDebugLaunch(uint flags, out int fCanLaunch)
        {
            // This is always 1 in this stub; the MPF class allows launch only when the output is
            // an .exe or StartProgram is set.
            fCanLaunch = 1;
            return VSConstants.S_OK;
        }

        public int get_DisplayName(out string pbstrDisplayName)
        {
            pbstrDisplayName = ConfigName;
            return VSConstants.S_OK;
        }

        public int get_CanonicalName(out string pbstrCanonicalName)
        {
            pbstrCanonicalName = ConfigName;
            return VSConstants.S_OK;
        }

        public int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
        {
            ppIVsBuildableProjectCfg = Buildable ?? (Buildable = new BuildableProjectConfig(this));
            return VSConstants.S_OK;
        }

        /// <summary>
        /// These throw NotSupportedException in this stub; the MPF ProjectConfig returns from them,
        /// and its EnumOutputs lists the configuration's outputs.
        /// </summary>
        public int get_IsDebugOnly(out int pfIsDebugOnly) { throw new NotSupportedException(); }
        public int get_IsReleaseOnly(out int pfIsReleaseOnly) { throw new NotSupportedException(); }
        public int EnumOutputs(out IVsEnumOutputs ppIVsEnumOutputs) { throw new NotSupportedException(); }
        public int OpenOutput(string szOutputCanonicalName, out IVsOutput ppIVsOutput) { throw new NotSupportedException(); }
        public int get_ProjectCfgProvider(out IVsProjectCfgProvider ppIVsProjectCfgProvider) { throw new NotSupportedException(); }
        public int get_Platform(out Guid pguidPlatform) { throw new NotSupportedException(); }
        public int get_IsPackaged(out int pfIsPackaged) { throw new NotSupportedException(); }
        public int get_IsSpecifyingOutputSupported(out int pfIsSpecifyingOutputSupported) { throw new NotSupportedException(); }
        public int get_TargetCodePage(out uint puiTargetCodePage) { throw new NotSupportedException(); }
        public int get_UpdateSequenceNumber(Microsoft.VisualStudio.OLE.Interop.ULARGE_INTEGER[] puliUSN) { throw new NotSupportedException(); }
        public int get_RootURL(out string pbstrRootURL) { throw new NotSupportedException(); }
    }

    /// <summary>The build side of a configuration: the host starts a build or clean here and hears
    /// its end through the advised IVsBuildStatusCallback.</summary>
    public class BuildableProjectConfig : IVsBuildableProjectCfg
    {
        /// <summary>StartBuild's option bit asking for a rebuild.</summary>
        public const uint RebuildOption = 1;

        private readonly ProjectConfig Config;
        private readonly Dictionary<uint, IVsBuildStatusCallback> Callbacks = new Dictionary<uint, IVsBuildStatusCallback>();
        private uint LastCookie;

        public BuildableProjectConfig(ProjectConfig Config)
        {
            this.Config = Config;
        }

        public int get_ProjectCfg(out IVsProjectCfg ppIVsProjectCfg)
        {
            ppIVsProjectCfg = Config;
            return VSConstants.S_OK;
        }

        public int AdviseBuildStatusCallback(IVsBuildStatusCallback pIVsBuildStatusCallback, out uint pdwCookie)
        {
            pdwCookie = ++LastCookie;
            Callbacks[pdwCookie] = pIVsBuildStatusCallback;
            return VSConstants.S_OK;
        }

        public int UnadviseBuildStatusCallback(uint dwCookie)
        {
            Callbacks.Remove(dwCookie);
            return VSConstants.S_OK;
        }

        public int StartBuild(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
        {
            return Start(pIVsOutputWindowPane, (dwOptions & RebuildOption) != 0 ? "ReBuild" : "Build");
        }

        public int StartClean(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
        {
            return Start(pIVsOutputWindowPane, "Clean");
        }

        private int Start(IVsOutputWindowPane Pane, string Target)
        {
            int Continue = 1;
            // Every callback gets BuildBegin even after one has set Continue to 0; the MPF class
            // stops at the first callback that declines.
            foreach (var Callback in Callbacks.Values.ToList())
                Callback.BuildBegin(ref Continue);
            if (Continue == 0)
                return VSConstants.S_OK;
            Config.ProjectMgr.BuildAsync(0, Config.ConfigName, Pane, Target, (Result, Text) =>
            {
                if (Pane != null && !String.IsNullOrEmpty(Text))
                    Pane.OutputString(Text + Environment.NewLine);
                foreach (var Callback in Callbacks.Values.ToList())
                    Callback.BuildEnd(Result == MSBuildResult.Successful ? 1 : 0);
            });
            return VSConstants.S_OK;
        }

        /// <summary>
        /// These throw NotSupportedException in this stub, where the MPF class returns; for
        /// instance, it reports whether a build is in progress or can start.
        /// </summary>
        public int QueryStatus(out int pfBuildDone) { throw new NotSupportedException(); }
        public int QueryStartBuild(uint dwOptions, int[] pfSupported, int[] pfReady) { throw new NotSupportedException(); }
        public int QueryStartClean(uint dwOptions, int[] pfSupported, int[] pfReady) { throw new NotSupportedException(); }
        public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) { return VSConstants.E_NOTIMPL; }
        public int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady) { throw new NotSupportedException(); }
        public int Stop(int fSync) { throw new NotSupportedException(); }
        public int Wait(uint dwMilliseconds, int fTickWhenMessageQNotEmpty) { throw new NotSupportedException(); }
    }

    /// <summary>The project designer's page of configuration properties; projects name it among
    /// their priority pages by its GUID.</summary>
    [System.Runtime.InteropServices.Guid("9E2C4D8B-5F61-4C2A-9B0E-0D7E3A51C6F2")]
    public class ProjectConfigProperties
    {
    }
}
