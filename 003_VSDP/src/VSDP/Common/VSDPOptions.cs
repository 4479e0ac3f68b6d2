/*
 * An options page whose properties hold the extension's editor, documentation, parser,
 * navigation-bar, build and debug settings; the attributes give each its label, group and help
 * text in the property grid. Each setter stores the new value and raises the static OptionChanged
 * event with the option's name, old value and new value, and most setters return early when the
 * value is unchanged. Other code reads settings either through GetOption, which looks a value up
 * by name through the DTE Properties collection, or through an OptionWrapper, which reads once and
 * then follows OptionChanged to keep a cached copy current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using PackageUtils;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using Microsoft.VisualStudio.Shell;


namespace VSDP.Common
{
	/// <summary>
	/// The name strings passed to OptionChanged match the property names, and OptionWrapper relies
	/// on that match to pick out its own option.
	/// </summary>
	[ComVisible(true)]
	public class VSDPOptions : DialogPage
	{
		bool _AssumeFieldDocumentation = true;

		[Description("If set to true, will guess that undocumented parameters with the same name as a variable or property in the class should use the documentation for that property or variable.")]
		[Category("Editor")]
		[DefaultValue(true)]
		[DisplayName("Assume Variable Documentation")]
		public bool AssumeFieldDocumentation
		{
			get { return _AssumeFieldDocumentation; }
			set
			{
				// Returning early keeps OptionChanged quiet on no-op assignments, and because of
				// this check the old value reported for a boolean option is simply the negation of
				// the new one.
				if (value == _AssumeFieldDocumentation)
					return;
				_AssumeFieldDocumentation = value;
				if (OptionChanged != null)
					OptionChanged("AssumeFieldDocumentation", !_AssumeFieldDocumentation, _AssumeFieldDocumentation);
			}
		}

		/// <summary>
		/// Static, so it carries changes from any instance of the page. Handlers get the property
		/// name, then the old and new values as objects, and subscribers such as OptionWrapper cast
		/// the new value back to the option's type.
		/// </summary>
		public static event VSDPOptionChangedCallback OptionChanged;

		/// <summary>
		/// Starts as the dmd.exe path found by GetCompilerPath, or null when no folder qualifies;
		/// the search runs once for each instance of the page.
		/// </summary>
		string _CompilerPath = GetCompilerPath();

		[Description("The path to the compiler to use for the build.")]
		[DisplayName("Compiler Path")]
		[Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
		[Category("Build")]
		public string CompilerPath
		{
			get
			{
				return _CompilerPath;
			}
			set
			{
				if (value == _CompilerPath)
					return;
				// Kept before the assignment so the event can report the value that was replaced.
				var OldValue = _CompilerPath;
				_CompilerPath = value;
				if (OptionChanged != null)
					OptionChanged("CompilerPath", OldValue, _CompilerPath);
			}
		}

		bool _UseAutoComplete = true;

		[Description("Indicates whether AutoComplete should be used.")]
		[DefaultValue(true)]
		[Category("Editor")]
		[DisplayName("Use AutoComplete")]
		public bool UseAutoComplete
		{
			get { return _UseAutoComplete; }
			set
			{
				if (value == _UseAutoComplete)
					return;
				_UseAutoComplete = value;
				if (OptionChanged != null)
					OptionChanged("UseAutoComplete", !_UseAutoComplete, _UseAutoComplete);
			}
		}

		/// <summary>
		/// No initializer, so the compiler starts as the enum's first member, Dmd.
		/// </summary>
		Compiler _Compiler;

		[DisplayName("Compiler")]
		[Description("The type of the compiler being used.")]
		[Category("Build")]
		public Compiler Compiler
		{
			get { return _Compiler; }
			set
			{
				if (value == _Compiler)
					return;
				// Unlike the boolean options, an enum's old value can't be derived from the new
				// one, so it is copied before overwriting.
				Compiler OldValue = _Compiler;
				_Compiler = value;
				if (OptionChanged != null)
					OptionChanged("Compiler", OldValue, _Compiler);
			}
		}

		bool _UseQuickInfo = true;

		[Description("Indicates whether QuickInfo should be used.")]
		[Category("Editor")]
		[DefaultValue(true)]
		[DisplayName("Use QuickInfo")]
		public bool UseQuickInfo
		{
			get { return _UseQuickInfo; }
			set
			{
				if (value == _UseQuickInfo)
					return;
				_UseQuickInfo = value;
				if (OptionChanged != null)
					OptionChanged("UseQuickInfo", !_UseQuickInfo, _UseQuickInfo);
			}
		}

		bool _AutoInsertDocumentation = true;

		[Description("Determines whether to automatically create skeleton documentation when typing /**, /++, or ///.")]
		[Category("Documentation Creation")]
		[DefaultValue(true)]
		[DisplayName("Auto-insert Documentation")]
		public bool AutoInsertDocumentation
		{
			get { return _AutoInsertDocumentation; }
			set
			{
				if (value == _AutoInsertDocumentation)
					return;
				_AutoInsertDocumentation = value;
				if (OptionChanged != null)
					OptionChanged("AutoInsertDocumentation", !_AutoInsertDocumentation, _AutoInsertDocumentation);
			}
		}

		bool _ViewDocumentation = true;

		[Description("Whether to append documentation when getting a description of a statement. Disabing this may improve performance when creating a completion list for the first time for an item.")]
		[DisplayName("View Documentation")]
		[DefaultValue(true)]
		[Category("Documentation View")]
		public bool ViewDocumentation
		{
			get { return _ViewDocumentation; }
			set
			{
				if (value == _ViewDocumentation)
					return;
				_ViewDocumentation = value;
				if (OptionChanged != null)
					OptionChanged("ViewDocumentation", !_ViewDocumentation, _ViewDocumentation);
			}
		}
		/// <summary>
		/// Default section names, listed in the order they are shown.
		/// </summary>
		string[] _DocumentationShown = new string[]
		{
			"Summary",
			"Bugs",
			"Deprecated",
			"Note",
			"Remarks",
			"ALL -Params",
			"Returns",
			"Throws",
			"Exceptions"
		};

		[Description("The sections shown when documenting a statement. A value of ALL indicates to show all documentation. Sections will be shown in the order entered. Sections will not be shown multiple times. All sections are case insensitive but the header will be displayed in the case provided.")]
		[DisplayName("Documentation Shown")]
		[Category("Documentation View")]
		public string[] DocumentationShown
		{
			get { return _DocumentationShown; }
			set
			{
				// No equality check here, so every assignment raises OptionChanged, even assigning
				// the same array again; changing the array's elements in place raises nothing.
				var OldValue = _DocumentationShown;
				_DocumentationShown = value;
				if (OptionChanged != null)
					OptionChanged("DocumentationShown",OldValue,_DocumentationShown);
			}
		}

		/// <summary>
		/// Only Summary and Params are inserted by default.
		/// </summary>
		string[] _DocumentationInserted = new string[]
		{
			"Summary",
			"Params"
		};

		[Description("The sections to create a skeleton for when making documentation.Params and Returns are handled as a special case and not inserted except when applicable. Sections are inserted in the case entered here.")]
		[Category("Documentation Creation")]
		[DisplayName("Documentation Inserted")]
		public string[] DocumentationInserted
		{
			get { return _DocumentationInserted; }
			set
			{
				var OldValue = _DocumentationInserted;
				_DocumentationInserted = value;
				if (OptionChanged != null)
					OptionChanged("DocumentationInserted", OldValue, _DocumentationInserted);
			}
		}

		bool _KeepLineBreaks = true;

		[DisplayName("Keep Linebreaks")]
		[DefaultValue(true)]
		[Category("Documentation View")]
		[Description("If set to false, linebreaks will be removed and text automatically wrapped instead when viewing documentation.")]
		public bool KeepLineBreaks
		{
			get { return _KeepLineBreaks; }
			set
			{
				if (value == _KeepLineBreaks)
					return;
				_KeepLineBreaks = value;
				if (OptionChanged != null)
					OptionChanged("KeepLineBreaks", !_KeepLineBreaks, _KeepLineBreaks);
			}
		}

		bool _EnableCache = true;

		[Category("Parser")]
		[DefaultValue(true)]
		[DisplayName("Enable Cache")]
		[Description("Indicates whether to allow generating a cache file to prevent having to reparse files in the future (unless they change). Required in order to support AllowFullCache features. Note: Even when set to false, if a cache file is created, it is not automatically deleted. The file is in the solution folder.")]
		public bool EnableCache
		{
			get { return _EnableCache; }
			set
			{
				if (value == _EnableCache)
					return;
				_EnableCache = value;
				if (OptionChanged != null)
					OptionChanged("EnableCache", !_EnableCache, _EnableCache);
			}
		}

		bool _AllowFullCache = true;

		[Category("Parser")]
		[DisplayName("Allow Full Cache")]
		[DefaultValue(true)]
		[Description("If set to true, loading the full cache, as opposed to on-demand, will be allowed. This allows detection of types that are not directly imported, in situations such as adding a class (for the base type and interfaces), and import assistance.")]
		public bool AllowFullCache
		{
			get { return _AllowFullCache; }
			set
			{
				if (value == _AllowFullCache)
					return;
				_AllowFullCache = value;
				if (OptionChanged != null)
					OptionChanged("AllowFullCache", !_AllowFullCache, _AllowFullCache);
			}
		}

		NavigationStyle _NavigationStyle = NavigationStyle.Linear;

		[Category("NavigationBar")]
		[DisplayName("Navigation Style")]
		[DefaultValue(NavigationStyle.Linear)]
		[Description("The type of navigation bar to use for viewing members. Changes will not take effect until the file is closed and re-opened.")]
		public NavigationStyle NavigationStyle
		{
			get
			{
				return _NavigationStyle;
			}
			set
			{
				if (value == _NavigationStyle)
					return;
				var OldValue = _NavigationStyle;
				_NavigationStyle = value;
				if (OptionChanged != null)
					OptionChanged("NavigationStyle", OldValue, _NavigationStyle);
			}
		}

		int _NavigationBarHeight = 250;
		[DefaultValue(250)]
		[Category("NavigationBar")]
		[Description("The maximum height of the navigation bar when expanded.")]
		[DisplayName("NavigationBar Height")]
		public int NavigationBarHeight
		{
			get { return _NavigationBarHeight; }
			set
			{
				if (value == _NavigationBarHeight)
					return;
				// Any int is accepted, including zero or negative values, because the setter does
				// no range check.
				var old = _NavigationBarHeight;
				_NavigationBarHeight = value;
				if (OptionChanged != null)
					OptionChanged("NavigationBarHeight", old, _NavigationBarHeight);
			}
		}

		/// <summary>
		/// Each instance starts with its own empty list. Adding to the list in place does not raise
		/// OptionChanged; only replacing the whole list does.
		/// </summary>
		List<BuildCommand> _PreBuildCommands = new List<BuildCommand>();

		[Category("Build")]
		[DisplayName("Prebuild Commands")]
		[Description("Indicates a list of commands to be run immediately before a solution builds. There is also a per-project setting.")]
		public List<BuildCommand> PreBuildCommands
		{
			get { return _PreBuildCommands; }
			set
			{
				var old = _PreBuildCommands;
				_PreBuildCommands = value;
				if (OptionChanged != null)
					OptionChanged("PreBuildCommands",old, _PreBuildCommands);
			}
		}

		List<BuildCommand> _PostBuildCommands = new List<BuildCommand>();

		[DisplayName("PostBuild Commands")]
		[Category("Build")]
		[Description("Indicates a list of commands to be run after a solution build. There is also a per-project setting.")]
		public List<BuildCommand> PostBuildCommands
		{
			get { return _PostBuildCommands; }
			set
			{
				var old = _PostBuildCommands;
				_PostBuildCommands = value;
				if (OptionChanged != null)
					OptionChanged("PostBuildCommands", old, _PostBuildCommands);
			}
		}

		SmartTaggerStyle _SmartTagStyle = SmartTaggerStyle.CursorOnly;

		[DefaultValue(SmartTaggerStyle.CursorOnly)]
		[Category("Editor")]
		[DisplayName("SmartTagger Update Style")]
		[Description("Determines how often the smart tagger should activate. This scans for missing imports, and will give the ability to implement a class or interface eventually. A value of None disables the tagger. ReparseAlways reparses the whole file every time a change occurs, and may cause lag on most computers. It is disabled if the file is more than 5000 lines. CursorOnly is recommended, and will only check for the current identifier your cursor is on.")]
		public SmartTaggerStyle SmartTagStyle
		{
			get { return _SmartTagStyle; }
			set
			{
				if (value == _SmartTagStyle)
					return;
				SmartTaggerStyle OldValue = _SmartTagStyle;
				_SmartTagStyle = value;
				if (OptionChanged != null)
					OptionChanged("SmartTagStyle", OldValue, _SmartTagStyle);
			}
		}



		string _CompilerArgsPath = "BuildArgs.txt";

		[DisplayName("Compiler Argument Path")]
		[Description("If not empty or white-space, a text file containing the arguments passed to the compiler will be generated in this file, relative to the project folder. Builds can then be done with 'dmd @FileName.txt'")]
		[DefaultValue("")]
		[Category("Build")]
		public string CompilerArgsPath
		{
			get { return _CompilerArgsPath; }
			set
			{
				if (value == _CompilerArgsPath)
					return;
				var old = _CompilerArgsPath;
				_CompilerArgsPath = value;
				if (OptionChanged != null)
					OptionChanged("CompilerArgsPath",old,_CompilerArgsPath);
			}
		}

		DebuggerUsed _DebuggerUsed = DebuggerUsed.Mago;

		[Description("Determines the debugger to be used for debugging applications.")]
		[Category("Debug")]
		[DefaultValue(DebuggerUsed.Mago)]
		[DisplayName("Debugger Used")]
		public DebuggerUsed DebuggerUsed
		{
			get { return _DebuggerUsed; }
			set
			{
				if (value == _DebuggerUsed)
					return;
				var old = _DebuggerUsed;
				_DebuggerUsed = value;
				if (OptionChanged != null)
					OptionChanged("DebuggerUsed", old, _DebuggerUsed);
			}
		}

		/// <summary>
		/// No initializer, so the path is null until it is set.
		/// </summary>
		string _DebuggerPath;

		[Category("Debug")]
		[Description("The path to any programs required by the debugger. This is ignored for Mago. For cv2pdb, this is the path to cv2pdb.")]
		[DisplayName("Debugger Path")]
		[Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
		public string DebuggerPath
		{
			get { return _DebuggerPath; }
			set
			{
				if (value == _DebuggerPath)
					return;
				var OldValue = _DebuggerPath;
				_DebuggerPath = value;
				if (OptionChanged != null)
					OptionChanged("DebuggerPath", OldValue, _DebuggerPath);
			}
		}

		#region Static Stuff
		/// <summary>
		/// Takes the first PATH folder that holds dmd.exe, make.exe, shell.exe and link.exe
		/// together, and returns the dmd.exe inside it. For example, with PATH "C:\a;C:\D\bin"
		/// where only the second folder has all four files, the result is C:\D\bin\dmd.exe. A
		/// folder missing any one of the four is passed over.
		/// </summary>
		private static string GetCompilerPath()
		{
			var VarPath = Environment.GetEnvironmentVariable("Path");
			var Paths = VarPath.Split(';');
			var Path = Paths.FirstOrDefault(p => System.IO.File.Exists(p + "\\dmd.exe") && System.IO.File.Exists(p + "\\make.exe") && System.IO.File.Exists(p + "\\shell.exe")&&System.IO.File.Exists (p+"\\link.exe"));
			if (Path != null)
				return System.IO.Path.Combine(Path, "dmd.exe");
			return null;
		}

		/// <summary>
		/// Reads a setting by name from the DTE "VSDP" / "VSDP" properties page. It falls back to
		/// DefaultValue when DTE is unavailable, after writing an error to the output window, or
		/// when the lookup yields null. Otherwise the stored value is cast straight to T, so T must
		/// match the stored type.
		/// </summary>
		public static T GetOption<T>(string OptionName, T DefaultValue)
		{
			var DTE = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
			if (DTE == null)
			{
				OutputWindow.Errors.WriteLine("Unable to get reference to DTE.");
				return DefaultValue;
			}
			var Properties = DTE.Properties["VSDP", "VSDP"];
			var Property = Properties.Item(OptionName);
			return Property == null ? DefaultValue : (T)Property.Value;
		}

		/// <summary>
		/// Caches one option's value. The constructor reads the value through GetOption and
		/// subscribes to OptionChanged, and the handler overwrites the cache whenever an event
		/// arrives carrying the same option name. The implicit conversion lets a wrapper be used
		/// wherever a T is expected.
		/// </summary>
		public class OptionWrapper<T>
		{
			string _OptionName;
			public string OptionName { get { return _OptionName; } }
			T CachedValue;
			public T Value { get { return CachedValue; } }
			internal OptionWrapper(string OptionName, T DefaultValue)
			{
				_OptionName = OptionName;
				// The value is read before subscribing, so the first value comes from the stored
				// settings rather than from an event.
				CachedValue = GetOption(OptionName, DefaultValue);
				OptionChanged += VSDPOptions_OptionChanged;
			}

			void VSDPOptions_OptionChanged(string OptionName, object OldValue, object NewValue)
			{
				// Names are matched exactly and case-sensitively, and the new value is cast to T,
				// so the wrapper's T must be the property's type; for example UseQuickInfo needs
				// OptionWrapper<bool>.
				if (OptionName == this.OptionName)
					CachedValue = (T)NewValue;
			}
			public static implicit operator T(OptionWrapper<T> Option)
			{
				return Option.CachedValue;
			}
		}
		/// <summary>
		/// Public way to build a wrapper, since the wrapper's constructor is internal.
		/// </summary>
		public static OptionWrapper<T> CreateWrapper<T>(string OptionName, T DefaultValue)
		{
			return new OptionWrapper<T>(OptionName, DefaultValue);
		}
		#endregion
	}
}
