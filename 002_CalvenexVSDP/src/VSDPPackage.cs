using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Calvenex.VSDP.Parser;
using System.ComponentModel.Design;
using Calvenex.VSDP.Project;
using Calvenex.VSDP.EditorExtensions;
using Calvenex.VSDP.Build;
using PackageUtils;
using VSDP.Common;
using EnvDTE;
using Window = EnvDTE.Window;

namespace Calvenex.VSDP
{
	// The .d and .di extensions are split across these attributes, each getting a language
	// extension and an editor extension.
	[Microsoft.VisualStudio.Shell.ProvideLanguageExtension("463AA135-B3E9-4C2E-ADDC-18EEB50EBB1C", ".d")]
	[Microsoft.VisualStudio.Shell.ProvideEditorExtension(typeof(VSDPCodeEditorFactory), ".di", 32)]
	[Microsoft.VisualStudio.Shell.PackageRegistration(UseManagedResourcesOnly = true)]
	[Microsoft.VisualStudio.Shell.InstalledProductRegistration("#110", "#112", "2.0", IconResourceID = 400)]
	[Microsoft.VisualStudio.Shell.ProvideProjectFactory(typeof(Calvenex.VSDP.Project.VSDPProjectFactory), "D", "D Project (*.vsdproj);*.vsdproj", "vsdproj", "vsdproj", @"Templates\Projects\VSDP",
		LanguageVsTemplate = "VSDP", DisableOnlineTemplates=true)]

	[Microsoft.VisualStudio.Shell.ProvideProjectItem(typeof(Calvenex.VSDP.Project.VSDPProjectFactory), "D Items", @"Templates\Items\VSDP\", 500)]
	[Guid("9528D2D4-7C2F-429B-A55B-33A6C322DFFA")]
	[Microsoft.VisualStudio.Shell.ProvideLanguageService("463AA135-B3E9-4C2E-ADDC-18EEB50EBB1C", "VSDP", 101,
		RequestStockColors = true,
		EnableAdvancedMembersOption = true,
		EnableCommenting = true,
		EnableFormatSelection = true,
		EnableLineNumbers = true,
		AutoOutlining = true,
		CodeSense = true,
		HideAdvancedMembersByDefault = false,
		MatchBraces = true,
		MatchBracesAtCaret = true,
		QuickInfo = true,
		ShowCompletion = true,
		ShowDropDownOptions = true,
		ShowMatchingBrace = true,
		ShowSmartIndent = true,
		SingleCodeWindowOnly = true
	)]
	[Microsoft.VisualStudio.Shell.ProvideLanguageExtension("463AA135-B3E9-4C2E-ADDC-18EEB50EBB1C", ".di")]
	[Microsoft.VisualStudio.Shell.ProvideEditorExtension(typeof(VSDPCodeEditorFactory), ".d", 32)]
	[Microsoft.VisualStudio.Shell.ProvideObject(typeof(Calvenex.VSDP.VSDPConfigProvider))]
	[Microsoft.VisualStudio.Shell.ProvideEditorLogicalView(typeof(VSDPCodeEditorFactory), "{54250ADA-BEF8-4150-B5DB-E2A62F07A603}")]
	[Microsoft.VisualStudio.Shell.ProvideObject(typeof(ProjectStaticPropertyPage))]
	[Microsoft.VisualStudio.Shell.ProvideObject(typeof(ProjectConfigurablePropertyPage))]
	[Microsoft.VisualStudio.Shell.ProvideObject(typeof(VSDPConfig))]
	[Microsoft.VisualStudio.Shell.ProvideOptionPage(typeof(global::VSDP.Common.VSDPOptions), "VSDP", "VSDP", 0, 0, true)]
	[Microsoft.VisualStudio.Shell.ProvideMenuResource("Menus.ctmenu", 1)]
	public sealed class VSDPPackage : ProjectPackage
	{
		EnvDTE._dispBuildEvents_OnBuildBeginEventHandler BuildBeginEvent;
		EnvDTE._dispBuildEvents_OnBuildDoneEventHandler BuildDoneEvent;
		EnvDTE.BuildEvents BuildEvents;
		EnvDTE.WindowEvents WindowEvents;

		global::VSDP.Common.VSDPOptions.OptionWrapper<List<BuildCommand>> PreBuildCommands;
		global::VSDP.Common.VSDPOptions.OptionWrapper<List<BuildCommand>> PostBuildCommands;

		// Shows compiler errors and errors for the activated document, and hides errors for other
		// modules. Errors with no module path are hidden unless they are compiler errors.
		private void WindowEvents_WindowActivated(EnvDTE.Window GotFocus, EnvDTE.Window LostFocus)
		{
			if (GotFocus.Document != null)
			{
				string DocPath = GotFocus.Document.FullName;
				Predicate<Error> ShouldHide = c => c.ErrorType != ErrorType.Compiler && (c.ModulePath == null || !String.Equals(Path.GetFullPath(DocPath), Path.GetFullPath(c.ModulePath), System.StringComparison.InvariantCultureIgnoreCase));
				ErrorHandler.HideAll(ShouldHide);
				ErrorHandler.UnHideAll(c => !ShouldHide(c));
				ErrorHandler.ForceRefresh();
			}
		}

		private void BuildEvents_OnBuildDone(vsBuildScope Scope, vsBuildAction Action)
		{
			// This count is never used; the check below counts again after post-build commands
			// have run.
			int ErrorCount = ErrorHandler.GetErrors(ErrorType.Compiler).Count();

			Dictionary<string, string> Params = new Dictionary<string, string>();
			foreach (BuildCommand Command in PostBuildCommands.Value)
				Command.Execute(Params);
			
			// Don't refresh error list until we know the output lib didn't build.
			((TaskProvider)ErrorHandler.ErrorList).ResumeRefresh();
			((TaskProvider)ErrorHandler.ErrorList).Refresh();
			if (ErrorHandler.GetErrors(ErrorType.Compiler).Count() > 0)
				ErrorHandler.ShowErrors();
		}

		// Clears all errors and suspends error list refresh until OnBuildDone resumes it.
		// Pre-build commands then run with an empty parameter dictionary.
		private void BuildEvents_OnBuildBegin(vsBuildScope Scope, vsBuildAction Action)
		{
			ErrorHandler.RemoveAll(c => true);
			((TaskProvider)ErrorHandler.ErrorList).SuspendRefresh();

			Dictionary<string, string> Params = new Dictionary<string, string>();
			foreach (BuildCommand Command in PreBuildCommands.Value)
				Command.Execute(Params);
		}

		public VSDPPackage()
			: base()
		{
		}

		// Called by the shell once the package is sited: starts the menus, filters, factories,
		// build and window event handlers, build option wrappers and the source file watcher.
		protected override void Initialize()
		{
			base.Initialize();
			InitializeMenus();
			InitializeFilters();
			RegisterProjectFactory(new VSDPProjectFactory(this));
			RegisterEditorFactory(new VSDPCodeEditorFactory(this));

			PreBuildCommands = global::VSDP.Common.VSDPOptions.CreateWrapper<List<BuildCommand>>("PreBuildCommands", new List<BuildCommand>());
			PostBuildCommands = global::VSDP.Common.VSDPOptions.CreateWrapper<List<BuildCommand>>("PostBuildCommands", new List<BuildCommand>());

			// The event objects and handlers are kept in fields so that they stay hooked.
			EnvDTE.DTE DTE = (EnvDTE.DTE)GetService(typeof(SDTE));
			BuildEvents = DTE.Events.BuildEvents;
			WindowEvents = DTE.Events.get_WindowEvents(null);
			BuildBeginEvent = BuildEvents_OnBuildBegin;
			BuildDoneEvent = BuildEvents_OnBuildDone;
			BuildEvents.OnBuildBegin += BuildBeginEvent;
			BuildEvents.OnBuildDone += BuildDoneEvent;
			WindowEvents.WindowActivated += WindowEvents_WindowActivated;

			BuildEngine.BuildStarted += BuildEngine_BuildStarted;
			BuildEngine.BuildComplete += BuildEngine_BuildComplete;
			SourceFileWatcher.Initialize();
		}

		// The command ids must match the ids declared in Menus.ctmenu under guidVSDPMenus.
		private void InitializeMenus()
		{
			OleMenuCommandService mcs = GetService(typeof(System.ComponentModel.Design.IMenuCommandService)) as OleMenuCommandService;

			if (mcs != null)
			{
				CreateCommand(mcs, 112, MenuCommands.QuickCommand);
				CreateCommand(mcs, 128, MenuCommands.GoToMember);
				CreateCommand(mcs, 144, MenuCommands.ImportVisualD);
				CreateCommand(mcs, 256, MenuCommands.ExportVisualD);
				CreateCommand(mcs, 272, MenuCommands.ProjectFromFolder);
			}
			else
				PackageUtils.OutputWindow.Errors.WriteLine("ERROR: OleMenuCommandService was null...");
		}

		/// <summary>
		/// CreateCommand helper for quickly creating, registering, and adding events for commands.
		/// </summary>
		private static void CreateCommand(OleMenuCommandService mcs, int CommandID, EventHandler Callback)
		{
			CommandID cmdid = new CommandID(GuidList.guidVSDPMenus, CommandID);
			MenuCommand mc = new MenuCommand(Callback, cmdid);
			mcs.AddCommand(mc);
		}

		private void InitializeFilters()
		{
			DocumentListener.AddFilter<GoToDefinitionFilter>();
			DocumentListener.AddFilter<SignatureHelpFilter>();
			DocumentListener.AddFilter<DocumentationFilter>();
			DocumentListener.AddFilter<AddClassFilter>();
			DocumentListener.AddFilter<CompletionCommandFilter>();
			DocumentListener.AddFilter<CodeOrganizerFilter>();
		}

		private void BuildEngine_BuildStarted(Calvenex.VSDP.Build.BuildParameters Parameters, global::VSDP.Common.Compiler Compiler)
		{
		}

		// Line is one-based, as the compiler counts: line 1 starts the text and line N follows the
		// (N-1)th '\n'. For "a\nb\n", line 2 gives the start at 'b' and the end at the next '\n'.
		// 0 and -1 mean no line, and a line past the end of the text returns null.
		private ScopeSpan LineToSpan(string Text, int Line)
		{
			if (Line == 0 || Line == -1)
				return ScopeSpan.Empty;

			// Find first character of the line
			int Counter = 1;
			for (int CharPos = 0; CharPos < Text.Length; CharPos++)
			{
				char CurChar = Text[CharPos];

				if (CurChar == '\n')
					Counter++;

				// We've found the beginning.
				if (Counter == Line)
				{
					int Start = CharPos;
					
					// Find the start and end of non-whitespace text
					while (Start < Text.Length - 1 && char.IsWhiteSpace(Text[Start]))
						Start++;

					// The last line, with no '\n' after it, ends at the end of the text.
					int End = Text.IndexOf('\n', CharPos + 1);
					if (End == -1)
						End = Text.Length - 1;
					while (End > Start + 1 && char.IsWhiteSpace(Text[End]))
						End--;

					// The previous loop could have backed up at little bit far if it hit a whitespace-only line. 
					if (Start > End)
					{
						int temp = Start;
						Start = End;
						End = temp;
					}

					// The span is built over a snapshot of the file text, so it does not follow
					// later edits.
					return new UntrackedScopeSpan(new ScopeStringBuffer(Text), Start, End);
				}
			}

			return null;
		}

		private void BuildEngine_BuildComplete(Calvenex.VSDP.Build.BuildResults Results)
		{
			foreach (BuildMessage Message in Results.Output)
			{
				ScopeSpan Est = null;
				// Messages for files that do not exist still become errors, but with a null span.
				if (File.Exists(Message.File))
				{
					string FileText = File.ReadAllText(Message.File);
					Est = LineToSpan(FileText, Message.LineNumber);
				}

				TaskErrorCategory ErrorCategory;
				if (Message.Style == MessageStyle.Error)
					ErrorCategory = TaskErrorCategory.Error;
				else if (Message.Style == MessageStyle.Warning)
					ErrorCategory = TaskErrorCategory.Warning;
				else
					ErrorCategory = TaskErrorCategory.Message;

				// These are added as Compiler errors, so the window filter in
				// WindowEvents_WindowActivated never hides them.
				ErrorHandler.AddError(new Error(Est, Message.File, Message.Message, ErrorType.Compiler, ErrorCategory));
			}
			PackageUtils.OutputWindow.Build.Show();
		}

		public override string ProductUserContext
		{
			get
			{
				return "VSDProject";
			}
		}
	}

}
