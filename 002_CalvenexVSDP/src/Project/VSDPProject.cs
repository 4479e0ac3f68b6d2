/*
 * Puts a project type into Visual Studio's managed project framework: a project node with its own
 * file and folder nodes, config provider, property pages, automation objects and command routing
 * through CommandHelper. Build, Clean and ReBuild requests arrive in DoMSBuildSubmission and go to
 * BuildEngine, not to MSBuild targets. Async requests run on the thread pool. The static
 * ProjectsBeingBuilt list makes a build wait while a project it depends on is still building. Each
 * path reports its result through the uiThreadCallback it was given. Load must run before a build,
 * because it creates the CodeWatcher that IsDirty and RunBuild read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using VSLangProj;
using PackageUtils;
using Package = Microsoft.VisualStudio.Shell.Package;
using DEBUG_MODE = System.Diagnostics.DebuggableAttribute.DebuggingModes;
using VSDP.Common;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Calvenex.VSDP.Build;
using Calvenex.VSDP.Parser;


namespace Calvenex.VSDP.Project {
	[Guid("A62BB930-D70A-4C13-A80E-8C5650126DB8")]
	[Export(typeof(Microsoft.VisualStudio.Project.ProjectNode))]
	public class VSDPProject : Microsoft.VisualStudio.Project.ProjectNode {
		private VSDPPackage Owner;
		/// <summary>
		/// Created on first use by the VSProject getter and kept for the life of the node.
		/// </summary>
		VSLangProj.VSProject _VSProject;
		/// <summary>
		/// Null until Load runs. IsDirty reads its HasChangedFiles flag, and RunBuild clears that
		/// flag before each real build.
		/// </summary>
		CodeWatcher CodeWatcher;
		/// <summary>
		/// Shared by every project instance, holding the unique names of projects whose build is in
		/// progress. Dependent builds poll it to wait for their prerequisites, so an entry must be
		/// removed even when a build throws. Projects build on pool threads at once, so each use
		/// locks it.
		/// </summary>
		static List<string> ProjectsBeingBuilt;


		/// <summary>
		/// Returns the factory class's GUID, so the node and its factory share one project type
		/// identity.
		/// </summary>
		public override Guid ProjectGuid {
			get { return typeof(VSDPProjectFactory).GUID; }
		}
		public override string ProjectType{
			get { return "VSD Project"; }
		}
		public override object GetAutomationObject() {
			return new VSDPOAProject(this);
		}
		/// <summary>
		/// Points at the first image the constructor appended to the shared image list.
		/// </summary>
		public override int ImageIndex {
			get { return _ImageIndex; }
		}
		/// <summary>
		/// CreateServices hands out this same instance when a file node is asked for
		/// VSLangProj.VSProject.
		/// </summary>
		public VSLangProj.VSProject VSProject {
			get {
				if (_VSProject == null) {
					_VSProject = new OAVSProject(this);
				}
				return _VSProject;
			}
		}


		static VSDPProject(){
			ProjectsBeingBuilt = new List<string>();
		}
		/// <summary>
		/// Answers only the preferred-language property, with the package's language GUID. Every
		/// other property id goes to the base class.
		/// </summary>
		public override int GetGuidProperty(int propid, out Guid guid) {
			if (propid == (int)__VSHPROPID.VSHPROPID_PreferredLanguageSID) {
				guid = GuidList.guidVSDPLanguage;
			} else {
				return base.GetGuidProperty(propid, out guid);
			}
			return VSConstants.S_OK;
		}
		/// <summary>
		/// Opens the component selector in multi-select mode with a single tab, the solution page,
		/// and a "*.lib" filter. This node is passed as the component user the dialog reports its
		/// choices to. The path returned in pbstrCompPath is not read here. The method returns S_OK
		/// on every path; errors only reach the output window.
		/// </summary>
		public override int AddProjectReference() {
			IVsComponentSelectorDlg2 dlg = (IVsComponentSelectorDlg2)GetService(typeof(SVsComponentSelectorDlg));
			VSCOMPONENTSELECTORTABINIT[] tabInit = new VSCOMPONENTSELECTORTABINIT[1];
			// The COM struct must carry its own marshalled size, so the dialog can read the array.
			tabInit[0].dwSize = (uint)Marshal.SizeOf(typeof(VSCOMPONENTSELECTORTABINIT));
			tabInit[0].varTabInitInfo = (int)__VSHPROPID.VSHPROPID_ShowProjInSolutionPage;
			tabInit[0].guidTab = VSConstants.GUID_SolutionPage;
			try {
				if (dlg != null) {
					ShowProjectInSolutionPage = false;
					uint pX = 0, pY = 0;
					Guid g = Guid.Empty;
					string pbstrCompPath = "";
					// The machine name is ignored, next to multi-select mode.
					// ShowProjectInSolutionPage is switched off for the dialog and always restored
					// in the finally block.
					dlg.ComponentSelectorDlg2((uint)__VSCOMPSELFLAGS.VSCOMSEL_MultiSelectMode | (uint)__VSCOMPSELFLAGS.VSCOMSEL_IgnoreMachineName,
												this,
												0,
												null,
												"Add Project Reference",
												"VS.AddReference",
												ref pX,
												ref pY,
												(uint)tabInit.Length,
												tabInit,
												ref g,
												"*.lib",
												ref pbstrCompPath);
				}
			}
			catch (Exception exc) {
				OutputWindow.Errors.WriteLine("AddProjectReference error: '" + exc + "'.");
			}
			finally {
				ShowProjectInSolutionPage = true;
			}
			return VSConstants.S_OK;
		}

		#region constructor

		/// <summary>
		/// Stays int.MaxValue until the constructor records the real index.
		/// </summary>
		int _ImageIndex = int.MaxValue;
		/// <summary>
		/// The icon index is read before the bitmap's images are appended, so it points at the
		/// first of them. For example, if the shared list holds 30 images, _ImageIndex becomes 30.
		/// BuildProject may not exist yet, so the x86-only platform list is set only when it does.
		/// </summary>
		public VSDPProject(VSDPPackage Owner) {
			this.Owner = Owner;
			System.Windows.Forms.ImageList imgList = Utilities.GetImageList(typeof(VSDPProject).Assembly.GetManifestResourceStream("Calvenex.VSDP.Resources.VSDPProjectNode.bmp"));
			_ImageIndex = ImageHandler.ImageList.Images.Count;
			foreach (Image img in imgList.Images) {
				ImageHandler.AddImage(img);
			}
			CanProjectDeleteItems = true;
			CanFileNodesHaveChilds = false;
			SupportsProjectDesigner = true;
			if (BuildProject != null) {
				BuildProject.SetProperty("AvailablePlatforms", "x86");
			}
			DocumentListener.AddNode(this);
		}

		// The project folder is known once the project file is loaded, so the watcher starts here,
		// and the parser resolves imports in the folders the build names modules from: the
		// project folder, the folder holding it and the project's ImportPaths.
		public override void Load(string fileName, string location, string name, uint flags){
			// The base load has to finish first, because ProjectFolder and the project properties
			// used below come from the loaded file.
			base.Load(fileName, location, name, flags);
			CodeWatcher = new CodeWatcher(this);
			foreach (string ImportPath in Calvenex.VSDP.Build.BuildParameters.GetImportPaths(this))
				PathManager.AppendIncludePath(ImportPath);
			// The trailing separator is trimmed so that GetDirectoryName returns the parent
			// folder. For example, "C:\src\App\" becomes "C:\src\App", which yields "C:\src".
			// Without the trim, the project folder itself would be returned.
			PathManager.AppendIncludePath(Path.GetDirectoryName(Path.GetFullPath(ProjectFolder).TrimEnd('\\', '/')));
		}

		protected override ConfigProvider CreateConfigProvider(){
			return new VSDPConfigProvider(this);
		}

		/// <summary>
		/// Registers service creators on each new file node. Requests for EnvDTE.Project, VSProject
		/// and ProjectNode are answered by this project, and ProjectItem requests by the file node
		/// itself.
		/// </summary>
		public override FileNode CreateFileNode(ProjectElement item){
			VSDPProjectFile result = new VSDPProjectFile(this, item);
			string moniker = item.GetMetadata(ProjectFileConstants.Include);

			result.OleServiceProvider.AddService(typeof(EnvDTE.Project), new OleServiceProvider.ServiceCreatorCallback(this.CreateServices), false);
			result.OleServiceProvider.AddService(typeof(EnvDTE.ProjectItem), result.ServiceCreator, false);
			result.OleServiceProvider.AddService(typeof(VSLangProj.VSProject), new OleServiceProvider.ServiceCreatorCallback(this.CreateServices), false);
			result.OleServiceProvider.AddService(typeof(ProjectNode), new OleServiceProvider.ServiceCreatorCallback(this.CreateServices), false);

			return result;
		}

		protected override Guid[] GetConfigurationIndependentPropertyPages(){
			return new Guid[] { typeof(ProjectStaticPropertyPage).GUID };
		}
		protected override Guid[] GetConfigurationDependentPropertyPages(){
			return new Guid[] { typeof(ProjectConfigurablePropertyPage).GUID };
		}
		/// <summary>
		/// Puts both the static page and the configuration properties page first in the project
		/// designer.
		/// </summary>
		protected override Guid[] GetPriorityProjectDesignerPages(){
			return new Guid[] { typeof(ProjectStaticPropertyPage).GUID, typeof(ProjectConfigProperties).GUID };
		}

		public override string GetAssemblyName(string config){
			return base.GetAssemblyName(config);
		}

		/// <summary>
		/// Fills the template's tokens from the target path. For example, with ProjectFolder
		/// "C:\p\", project file "App.proj" and target "C:\p\net\http.d": ModuleName is "http",
		/// RelFolder is "net\", and %FullModuleName% becomes "App.net.http". A missing template
		/// throws before any token is set.
		/// </summary>
		public override void AddFileFromTemplate(string source, string target){
			if (!File.Exists(source)){
				throw new FileNotFoundException("Unable to locate template file.", source);
			}

			string ModuleName = Path.GetFileNameWithoutExtension(target);
			string ProjectName = Path.GetFileNameWithoutExtension(this.ProjectFile);
			string RelFolder = GetRelativePath(target);
			string Module = GetFullModuleName(ModuleName, RelFolder, ProjectName);

			this.FileTemplateProcessor.AddReplace("%ClassName%", ModuleName);
			this.FileTemplateProcessor.AddReplace("%Module%", ModuleName);
			this.FileTemplateProcessor.AddReplace("%ModuleName%", ModuleName);
			this.FileTemplateProcessor.AddReplace("%RelativeFolder%", RelFolder);
			this.FileTemplateProcessor.AddReplace("%FullModuleName%", Module);
			this.FileTemplateProcessor.AddReplace("%StandardImports%", GetStandardImports());
			this.FileTemplateProcessor.AddReplace("%AssemblyName%", ProjectName);
			this.FileTemplateProcessor.AddReplace("%BaseClassList%", "");
			this.FileTemplateProcessor.AddReplace("%Interfaces%", "");

			try{
				this.FileTemplateProcessor.UntokenFile(source, target);
				// Clears the replacements so the next template starts with none.
				this.FileTemplateProcessor.Reset();
			} catch {

			}
		}
		/// <summary>
		/// Commands that CommandHelper claims for the project target are reported as supported and
		/// enabled. Only the rest reach the base class.
		/// </summary>
		protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref Microsoft.VisualStudio.Project.QueryStatusResult result){
			if (CommandHelper.ShouldDispatchCommand(cmdGroup, cmd, FilterTarget.Project, this)){
				result = QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
				return VSConstants.S_OK;
			}
			return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
		}
		#endregion
		protected override FolderNode CreateFolderNode(string path, ProjectElement element){
			return new VSDPFolder(this, path, element);
		}
		#region commands
		/// <summary>
		/// Works with QueryStatusOnNode: CommandHelper runs the commands it claims, and the rest go
		/// to the base class.
		/// </summary>
		protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut){
			if (CommandHelper.DispatchCommand(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut, FilterTarget.Project, true, this)) {
				return VSConstants.S_OK;
			}
			return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
		}
		#endregion
		#region building

		/// <summary>
		/// Sets OutputPath from the configuration name. For example, "Debug" becomes
		/// "bin\x86\Debug".
		/// </summary>
		public override void PrepareBuild(string config, bool cleanBuild){
			this.SetProjectProperty("OutputPath", "bin\\x86\\" + config);
		}

		/// <summary>
		/// Returns Successful without running anything here. This project's build work happens in
		/// DoMSBuildSubmission below.
		/// </summary>
		public override MSBuildResult Build(uint vsopts, string config, IVsOutputWindowPane output, string target) {
			return MSBuildResult.Successful;
		}

		protected override MSBuildResult InvokeMsBuild(string target){
			return MSBuildResult.Successful;
		}


		/// <summary>
		/// No file in this project type is treated as an embedded resource.
		/// </summary>
		public override bool IsEmbeddedResource(string fileName){
			return false;
		}
		#endregion

		/// <summary>
		/// Turns the DefaultImports property into import lines. For example,
		/// "std.stdio;std.string;" becomes "import std.stdio;\r\nimport std.string;". Empty entries
		/// are dropped, and a null property gives an empty string.
		/// </summary>
		private string GetStandardImports() {
			string VSDPImports = GetProjectProperty("DefaultImports");
			if (VSDPImports == null) {
				VSDPImports = "";
			}
			string[] list = VSDPImports.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < list.Length; i++) {
				list[i] = "import " + list[i] + ";";
			}
			return string.Join("\r\n", list);
		}

		/// <summary>
		/// The assembly name is added only when the relative folder does not already start with it.
		/// Separators then become dots, and a doubled dot is collapsed. For example, ("http", "",
		/// "App") gives "App..http", which becomes "App.http". ("http", "App\net\", "App") gives
		/// "App.net.http".
		/// </summary>
		private string GetFullModuleName(string Module, string RelativeFolder, string Assembly) {
			string FullName = "";
			if (RelativeFolder.StartsWith(Assembly)) {
				FullName = RelativeFolder + "." + Module;
			} else {
				FullName = Assembly + "." + RelativeFolder + "." + Module;
			}

			FullName = FullName.Replace('\\', '.').Replace('/', '.');
			FullName = FullName.Replace("..", ".");
			return FullName;
		}
		/// <summary>
		/// Assumes the target's folder lies under the project folder and strips that prefix. For
		/// example, root "C:\p\" and folder "C:\p\net" give "net", which becomes "net\". The
		/// project folder itself gives "".
		/// </summary>
		private string GetRelativePath(string Target) {
			string root = Path.GetFullPath(ProjectFolder);
			string dir = Path.GetFullPath(Path.GetDirectoryName(Target));

			if (root == dir) {
				return "";
			}

			string temp = dir.Remove(0, root.Length);
			temp += "\\";
			while (temp.StartsWith("\\") || temp.StartsWith("/")){
				temp = temp.Substring(1);
			}
			return temp;
		}
		/// <summary>
		/// Serves the service creators registered in CreateFileNode. Any other type gets null.
		/// </summary>
		private object CreateServices(Type type){
			if (type == typeof(VSLangProj.VSProject))
				return this.VSProject;
			else if (type == typeof(EnvDTE.Project))
				return GetAutomationObject();
			else if (type == typeof(Microsoft.VisualStudio.Project.ProjectNode))
				return this;

			return null;
		}
		/// <summary>
		/// Compares the extension without regard to case, so "Main.D" and "x.di" count as code
		/// files. Null or empty names do not.
		/// </summary>
		public override bool IsCodeFile(string fileName){
			if (String.IsNullOrEmpty(fileName)) {
				return false;
			}
			string ext = Path.GetExtension(fileName).ToLower();
			return (ext == ".d" || ext == ".di");
		}


		#region MSBuild

		/// <summary>
		/// Returns null on every path, so no BuildSubmission is ever handed back. Completion is
		/// reported only through uiThreadCallback. A null target is treated as "Build".
		/// </summary>
		protected override BuildSubmission DoMSBuildSubmission(BuildKind buildKind, string target, Action<MSBuildResult, string> uiThreadCallback) {
			if (target == null) {
				target = "Build";
			}

			bool known = false;

			switch (target) {
				case "Build":
					RunBuild(buildKind == BuildKind.Async, uiThreadCallback);
					known = true;
					break;
				case "Clean":
					RunClean(buildKind == BuildKind.Async, uiThreadCallback);
					known = true;
					break;
				case "ReBuild":
					// The clean always runs synchronously, so outputs are deleted before a
					// possibly queued build starts. Only the build's result ends the submission.
					RunClean(false, delegate { });
					RunBuild(buildKind == BuildKind.Async, uiThreadCallback);
					known = true;
					break;
				case "ResolveAssemblyReferences":
				case "ResolveComReferences":
				case "ResolveProjectReferences":
					//Treat as if it was successful.
					known = true;
					break;
			}
			// An unrecognised target fails at once, on the calling thread.
			if (!known) {
				uiThreadCallback(MSBuildResult.Failed, "Build failed due to unknown target.");
			}
			return null;
		}

		/// <summary>
		/// The WaitCallback requires an object parameter, so the queued work resolves to the
		/// RunClean(object) overload, with the callback as its state.
		/// </summary>
		private void RunClean(bool IsAsync, Action<MSBuildResult, string> uiThreadCallback) {
			if(IsAsync){
				System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(RunClean), uiThreadCallback);
			} else {
				RunClean(uiThreadCallback);
			}
		}
		/// <summary>
		/// Same dispatch as RunClean: queue RunBuild(object) on the pool for async builds, or run
		/// it on the calling thread otherwise.
		/// </summary>
		private void RunBuild(bool IsAsync, Action<MSBuildResult, string> uiThreadCallback) {
			if(IsAsync){
				System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(RunBuild), uiThreadCallback);
			} else {
				RunBuild(uiThreadCallback);
			}
		}

		/// <summary>
		/// Used only for the project's name in output messages.
		/// </summary>
		private string GetProjectName(){
			return ((OAProject)GetAutomationObject()).Name;
		}
		/// <summary>
		/// Asks the DTE for this project's build dependencies. It returns true while any required
		/// project, other than the one named, is listed in ProjectsBeingBuilt. Entries that are not
		/// OAProject are skipped. The lock is taken for each check, so RunBuild's polling never
		/// holds it while it sleeps.
		/// </summary>
		private bool IsWaitingOnDependency(string ProjectUniqueName){
			EnvDTE.DTE DTE = (EnvDTE.DTE)ProjectNode.ServiceProvider.GetService(typeof(SDTE));
			EnvDTE.BuildDependency _BD = DTE.Solution.SolutionBuild.BuildDependencies.Item(((OAProject)GetAutomationObject()).UniqueName);
			//iterate across the dependencies and determine if we're waiting on a project to built
			//that is in the ProjectsBeingBuilt list. If so, exit this function until we can move on (to prevent race condition).
			foreach(object projObj in (Array)_BD.RequiredProjects){
				OAProject proj = projObj as OAProject;
				if(proj != null){
					string reqdName = proj.UniqueName;
					lock(ProjectsBeingBuilt){
						if(ProjectsBeingBuilt.Contains(reqdName) && reqdName != ProjectUniqueName){
							return true;
						}
					}
				}
			}
			return false;
		}
		/// <summary>
		/// bool.TryParse ignores case, so "True" and "false" both parse. A missing or unparsable
		/// property means false.
		/// </summary>
		private bool ShouldSkipLibraries() {
			string skipLibs = GetProjectProperty("SkipLibraryStage");
			bool SkipLibraries;
			if (!bool.TryParse(skipLibs, out SkipLibraries)) {
				SkipLibraries = false;
			}
			return SkipLibraries;
		}
		/// <summary>
		/// Enum.Parse throws on a missing or unknown BuildType. RunBuild's outer catch reports that
		/// as a failed build. The external steps run hidden and are waited for at most 10000 ms.
		/// </summary>
		private void OnPostBuild(BuildResults Result){
			BuildType buildType = (BuildType)Enum.Parse(typeof(BuildType), GetProjectProperty("BuildType"));

			if(buildType != BuildType.Library){
				//Run debugger fixups if they're on.
				DebuggerUsed used = VSDPOptions.GetOption<DebuggerUsed>("DebuggerUsed", DebuggerUsed.Mago);
				// When the DebuggerUsed option selects this value, the program at DebuggerPath is
				// run on the quoted output file. A missing path adds a build warning instead.
				if(used == DebuggerUsed.cv2pdb){
					string debugger = VSDPOptions.GetOption<string>("DebuggerPath", null);
					if(debugger != null && File.Exists(debugger)){
						Process p = new Process();
						p.StartInfo.FileName = debugger;
						p.StartInfo.Arguments = "\"" + Result.InputParameters.OutputFile + "\"";
						p.StartInfo.UseShellExecute = false;
						p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
						p.StartInfo.CreateNoWindow = true;
						p.Start();
						p.WaitForExit(10000);
					} else {
						PackageUtils.ErrorHandler.AddError(new PackageUtils.Error(null, null, "The path to cv2pdb was not valid. Debugging will not work until a rebuild when this is fixed. You may change this path in the VSDP settings.", PackageUtils.ErrorType.Build, TaskErrorCategory.Warning));
					}
				}
			}
			//implib.exe makes the import library of a DLL.
			if (buildType == BuildType.DLL) {
				Process impLibProc = new Process();
				impLibProc.StartInfo.FileName = PathManager.DmdDirectory + "\\implib.exe";
				// Drops the extension from the output path. For example,
				// "C:\p\bin\x86\Debug\App.dll" gives "C:\p\bin\x86\Debug\App", and the tool is
				// passed App.lib and App.dll.
				string outputFileName = Path.GetDirectoryName(Result.InputParameters.OutputFile) + "\\" + Path.GetFileNameWithoutExtension(Result.InputParameters.OutputFile);
				impLibProc.StartInfo.Arguments = " /noi /system \"" + outputFileName + ".lib\" \"" + outputFileName + ".dll\"";
				impLibProc.StartInfo.UseShellExecute = false;
				impLibProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				impLibProc.StartInfo.CreateNoWindow = true;
				impLibProc.Start();
				impLibProc.WaitForExit(10000);
			}
		}
		/// <summary>
		/// Returns true when the caller must stop. On both true paths the callback has already
		/// reported the result.
		/// </summary>
		private bool ShouldSkipFromSkipLibraries(Action<MSBuildResult, string> uiThreadCallback) {
			bool SkipLibraries = ShouldSkipLibraries();
			if (SkipLibraries) {
				try {
					BuildType type = (BuildType)Enum.Parse(typeof(BuildType), GetProjectProperty("BuildType"));
					// When SkipLibraries is set, static and dynamic library projects are not
					// built (their users compile their sources) and report a skipped success.
					if (type == BuildType.Library || type == BuildType.DLL) {
						OutputWindow.Build.WriteLine("Skipping build of '"
										  + GetProjectName() + "' because it is a " +
										  type.ToString() + " and SkipLibraries is set to true.");
						uiThreadCallback(MSBuildResult.Successful, "Build skipped.");
						return true;
					}
				} catch {
					VsShellUtilities.ShowMessageBox(ProjectNode.ServiceProvider, "Unable to start build. Encountered an error in getting a project property.", "Build Error",
													OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK,
													OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
					// Returns true so the build stops, and the build ends as failed.
					uiThreadCallback(MSBuildResult.Failed, "Unable to start build. Encountered an error in getting a project property.");
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Returns true when a build is needed. It returns false only when neither this project nor
		/// any referenced VSDPProject has watched changes and BuildEngine reports the project up to
		/// date. In that case success has already been reported. Referenced projects of other types
		/// are not checked.
		/// </summary>
		private bool IsDirty(Action<MSBuildResult, string> uiThreadCallback) {
			//let's check to see if this project and its dependencies are 'dirty' using the CodeWatcher first to avoid
			//instantiating objects and doing time comparisons.
			//The lowest overhead things should always be done first.
			bool dirty = CodeWatcher.HasChangedFiles;
			if (!dirty) {
				foreach(ProjectNode forProject in BuildEngine.GetReferencedProjects(this))
				{
					VSDPProject referencedProj = forProject as VSDPProject;
					if (referencedProj != null && referencedProj.CodeWatcher.HasChangedFiles) {
						dirty = true;
						break;
					}
				}
			}
			if (!dirty && BuildEngine.IsProjectUpToDate(this)) {
				OutputWindow.Build.WriteLine("Skipping build of " + GetProjectName() + " because it was already up-to-date.");
				uiThreadCallback(MSBuildResult.Successful, "Project already up-to-date.");
				return false;
			}
			return true;
		}
		/// <summary>
		/// Success is judged by the output file's write time, not by the returned results. A file
		/// that is missing afterwards, or not newer than before, means failure. For example, an old
		/// and new time both of 10:00:00 count as failed.
		/// </summary>
		private BuildResults RunActualBuild(Action<MSBuildResult, string> uiThreadCallback, out bool BuildFailed) {
			Stopwatch sw = Stopwatch.StartNew();

			bool SkipLibraries = ShouldSkipLibraries();
			Calvenex.VSDP.Build.BuildParameters Parameters = Calvenex.VSDP.Build.BuildParameters.FromProject(this, SkipLibraries);
			string OutputFile = Parameters.OutputFile;
			var OldTime = (File.Exists(OutputFile)) ? File.GetLastWriteTime(OutputFile) : DateTime.MinValue;
			BuildResults Results = BuildEngine.RunBuild(Parameters, null);
			var NewTime = (File.Exists(OutputFile)) ? File.GetLastWriteTime(OutputFile) : DateTime.MinValue;
			//Check to see if the file was built.
			BuildFailed = (NewTime == DateTime.MinValue || NewTime <= OldTime);
			sw.Stop();
			OutputWindow.Build.WriteLine("--- Build of " + GetProjectName() + " " + ((!BuildFailed) ? "succeeded" : "failed") + " . Took " + sw.Elapsed.TotalMilliseconds + " milliseconds. ---");

			return Results;
		}
		/// <summary>
		/// The steps run in a fixed order: the skip check, registering in ProjectsBeingBuilt,
		/// waiting on dependencies (polling every 10 ms), the dirty check, then pre-build commands,
		/// the build, post-build steps and the result. The inner finally removes the name even on
		/// an early return or an exception, so projects that depend on this one stop waiting.
		/// </summary>
		private void RunBuild(object Parameters) {
			Action<MSBuildResult, string> uiThreadCallback = (Action<MSBuildResult, string>)Parameters;
			try {
				string ProjectUniqueName;
				bool BuildFailed;
				BuildResults Result;

				if (ShouldSkipFromSkipLibraries(uiThreadCallback)) {
					return;
				}
				ProjectUniqueName = ((OAProject)GetAutomationObject()).UniqueName;
				lock(ProjectsBeingBuilt)
					ProjectsBeingBuilt.Add(ProjectUniqueName);
				try{
					while (IsWaitingOnDependency(ProjectUniqueName)){
						Thread.Sleep(10);
					}

					if (!IsDirty(uiThreadCallback)) {
						return;
					}
					// Cleared before the build rather than after, so a true value set while the
					// build runs is not lost.
					CodeWatcher.HasChangedFiles = false;
					RunBuildCommands("PreBuildCommands", null);
					Result = RunActualBuild(uiThreadCallback, out BuildFailed);
					//Further parameter, run more commands if it was not a complete failure (such as implib.exe).
					if (!BuildFailed) {
						OnPostBuild(Result);
					}
					// Post-build commands run even when the build failed, and receive its outcome
					// as BuildSuccessful.
					RunBuildCommands("PostBuildCommands", !BuildFailed);

					if (BuildFailed) {
						uiThreadCallback(MSBuildResult.Failed, "Build failed due to one or more compiler errors.");
					} else {
						// Stored as text in the current culture's date format.
						SetProjectProperty("LastBuilt", DateTime.Now.ToString());
						uiThreadCallback(MSBuildResult.Successful, "Build completed without errors.");
					}
				} finally {
					lock(ProjectsBeingBuilt)
						ProjectsBeingBuilt.Remove(ProjectUniqueName);
				}
			} catch (Exception exc) {
				string message = "An exception occurred when attempting to build. The result of the build is unknown, but it is likely that it did not even start. Details: " + exc.Message;
				PackageUtils.OutputWindow.Build.WriteLine(message);
				PackageUtils.OutputWindow.Errors.WriteLine("--- "+  message + " ---");
				uiThreadCallback(MSBuildResult.Failed, message);
			}
		}
		/// <summary>
		/// Runs the project's own build commands stored by ProjectStaticPropertyPage, with the
		/// variables BuildCommand describes (BuildSuccessful only after the build).
		/// </summary>
		private void RunBuildCommands(string PropertyName, bool? BuildSuccessful) {
			var Params = new Dictionary<string, string>();
			Params["OutputFile"] = BuildEngine.GetOutputFile(this, null, null, null);
			Params["ProjectFile"] = ProjectFile;
			Params["Configuration"] = GetProjectProperty("Configuration") ?? "";
			if (BuildSuccessful.HasValue)
				Params["BuildSuccessful"] = BuildSuccessful.Value ? "1" : "0";
			foreach (BuildCommand Command in ProjectStaticPropertyPage.GetBuildCommand(this, PropertyName))
				Command.Execute(Params);
		}
		/// <summary>
		/// Every path is taken relative to the output file's folder. For example, output
		/// "C:\p\bin\x86\Debug\App.exe" gives an imports folder of "C:\p\bin\x86\Debug\imports\".
		/// The .obj search covers all subfolders, while .lst files are removed from the top folder
		/// only. The output file goes last.
		/// </summary>
		private void RunClean(object Parameters) {
			Action<MSBuildResult, string> uiThreadCallback = (Action<MSBuildResult, string>)Parameters;
			try {
				string OutputFile = BuildEngine.GetOutputFile(this, null, null, null);
				string ObjectDir = Path.GetDirectoryName(OutputFile);
				string ImportDir = Path.GetFullPath(ObjectDir + "\\imports\\");
				string DocsDir = Path.GetFullPath(ObjectDir + "\\docs\\");
				if (Directory.Exists(ImportDir)) {
					foreach (string file in Directory.GetFiles(ImportDir, "*.di", SearchOption.AllDirectories)){
						File.Delete(file);
					}
				}
				if (Directory.Exists(DocsDir)) {
					foreach (string file in Directory.GetFiles(DocsDir, "*.html", SearchOption.AllDirectories)) {
						File.Delete(file);
					}
				}
				if(Directory.Exists(ObjectDir)) {
					foreach (string file in Directory.GetFiles(ObjectDir, "*.obj", SearchOption.AllDirectories)) {
						File.Delete(file);
					}
					foreach (string file in Directory.GetFiles(ObjectDir, "*.lst", SearchOption.TopDirectoryOnly)) {
						File.Delete(file);
					}
				}
				if (File.Exists(OutputFile)) {
					File.Delete(OutputFile);
				}
				PackageUtils.OutputWindow.Build.WriteLine("--- Clean of '" + GetProjectName() + "' complete. ---");
				uiThreadCallback(MSBuildResult.Successful, "Project clean completed.");
			} catch (Exception exc) {
				// A file that cannot be deleted, such as a locked output, ends the clean as failed.
				string message = "An exception occurred when attempting to clean. Details: " + exc.Message;
				PackageUtils.OutputWindow.Build.WriteLine(message);
				uiThreadCallback(MSBuildResult.Failed, message);
			}
		}
		#endregion
	}
}
