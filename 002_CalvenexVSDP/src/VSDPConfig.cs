using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Calvenex.VSDP.Build;
using Calvenex.VSDP.Project;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VSDP.Common;
using FSIO = System.IO;

namespace Calvenex.VSDP
{
	/// <summary>
	/// Contains information about the project config.
	/// </summary>
	[ComVisible(true)]
	[CLSCompliant(false)]
	public class VSDPConfig : ProjectConfig
	{
		#region VSDPOptions Implementation

		/// <summary>
		/// Debug engine id handed to the debugger when the Mago option is selected; cv2pdb uses the
		/// combined managed and native engine instead.
		/// </summary>
		static readonly Guid MagoGuid = new Guid("{97348AC0-2B6B-4B99-A245-4C7E2C09D403}");

		static VSDPOptions.OptionWrapper<DebuggerUsed> DebuggerUsedOption = VSDPOptions.CreateWrapper<DebuggerUsed>(
			"DebuggerUsed", DebuggerUsed.Mago);

		#endregion

		public VSDPConfig(ProjectNode Project, string ConfigName)
			: base(Project, ConfigName)
		{ }

		#region IVsDebuggableProjectCfg overrides

		public override int DebugLaunch(uint grfLaunch)
		{
			if (!IsAvailableForDebugging())
				return VSConstants.E_FAIL;

			// Only reached once the build type and debugger option allow debugging, so no launch
			// is attempted for a release build.
			IVsDebugger dbg = (IVsDebugger)Package.GetGlobalService(typeof(SVsShellDebugger));

			string mainFile = GetOutputFile();

			var info = new VsDebugTargetInfo();
			info.dlo = DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
			info.bstrExe = mainFile;
			// The program runs with its own output folder as working directory, so relative paths
			// resolve next to the executable.
			info.bstrCurDir = FSIO.Path.GetDirectoryName(mainFile);
			info.grfLaunch = grfLaunch;

			if(DebuggerUsedOption.Value == DebuggerUsed.cv2pdb)
			{
				info.clsidCustom = VSConstants.DebugEnginesGuids.ManagedAndNative_guid;
			}
			else if (DebuggerUsedOption.Value == DebuggerUsed.Mago)
			{
				info.clsidCustom = MagoGuid;
			}
			else
			{
				// Any debugger value other than cv2pdb or Mago ends here; None never arrives because
				// IsAvailableForDebugging rejects it first.
				throw new ArgumentException("Invalid debugger " + DebuggerUsedOption.Value);
			}

			// The size must be set after every field is filled, just before the struct is passed
			// to the shell.
			info.cbSize = (uint)Marshal.SizeOf(info);

			VsShellUtilities.LaunchDebugger(ServiceProvider.GlobalProvider, info);

			return VSConstants.S_OK;
		}

		public override int QueryDebugLaunch(uint flags, out int fCanLaunch)
		{
			// Consider the project not launchable early on
			if (!IsAvailableForDebugging())
			{
				fCanLaunch = 0;
				return VSConstants.S_OK;
			}

			return base.QueryDebugLaunch(flags, out fCanLaunch);
		}

		/// <summary>
		/// Debugging needs a BuildType that parses as a known value, a debugger other than None,
		/// and a Debug or UnitTest build: a configuration that compiles debug code or unittests.
		/// </summary>
		bool IsAvailableForDebugging()
		{
			string buildType = GetConfigurationProperty("BuildType", true);
			BuildType btype;
			if (!Enum.TryParse(buildType, out btype))
				return false;

			if (DebuggerUsedOption.Value == DebuggerUsed.None)
				return false;

			bool UnitTest, Debug;
			bool.TryParse(GetConfigurationProperty("CompileUnitTests", true), out UnitTest);
			bool.TryParse(GetConfigurationProperty("CompileDebug", true), out Debug);
			return UnitTest || Debug;
		}

		private string GetOutputFile()
		{
			return BuildEngine.GetOutputFile(this.ProjectMgr, null, this.ConfigName, null);
		}
		#endregion
	}
}
