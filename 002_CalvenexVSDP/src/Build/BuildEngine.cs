using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Shell.Interop;
using Calvenex.VSDP.Project;
using PackageUtils;
using VSDP.Common;

namespace Calvenex.VSDP.Build
{
	public enum MessageStyle
	{
		Error,
		Warning,
		Message
	}

	/// <summary>
	/// One line of compiler output. File is null and LineNumber 0 when the line names no file.
	/// </summary>
	public class BuildMessage
	{
		public string File { get; set; }
		public int LineNumber { get; set; }
		public string Message { get; set; }
		public MessageStyle Style { get; set; }
	}

	public class BuildResults
	{
		public BuildParameters InputParameters { get; private set; }
		public List<BuildMessage> Output { get; private set; }

		public BuildResults(BuildParameters InputParameters)
		{
			this.InputParameters = InputParameters;
			this.Output = new List<BuildMessage>();
		}
	}

	/// <summary>
	/// The compiler and its command line for one project build, taken from the project's properties
	/// (at its current configuration), its files and references, and the VSDP build options.
	/// </summary>
	public class BuildParameters
	{
		public ProjectNode Project { get; private set; }
		public Compiler Compiler { get; private set; }
		public string CompilerPath { get; private set; }
		public BuildType BuildType { get; private set; }
		public string OutputFile { get; private set; }
		/// <summary>The output folder, which also takes the objects, imports\ and docs\.</summary>
		public string ObjectDirectory { get; private set; }
		/// <summary>Each entry is one argument, quoted where needed, except AdditionalParameters, which are passed as written.</summary>
		public List<string> Arguments { get; private set; }
		/// <summary>The file the arguments are written to for 'dmd @file', or null when CompilerArgsPath is blank.</summary>
		public string ArgumentsFile { get; private set; }

		/// <summary>
		/// With SkipLibraries, referenced libraries (static or DLL) are compiled from their sources
		/// instead of being linked; a referenced library whose own SkipLibraryStage is set, and which
		/// is therefore not built, is compiled from its sources as well.
		/// </summary>
		public static BuildParameters FromProject(VSDPProject Project, bool SkipLibraries)
		{
			var Result = new BuildParameters();
			Result.Project = Project;
			Result.Compiler = VSDPOptions.GetOption<Compiler>("Compiler", Compiler.Dmd);
			Result.BuildType = BuildEngine.GetBuildType(Project);
			Result.OutputFile = BuildEngine.GetOutputFile(Project, null, null, Result.BuildType);
			Result.ObjectDirectory = Path.GetDirectoryName(Result.OutputFile);
			bool GDC = Result.Compiler == Compiler.GDC;

			// CompilerPath is one option for every compiler; for GDC it is used only when it names a
			// gdc, since its default is the dmd.exe found on Path.
			string CompilerPath = VSDPOptions.GetOption<string>("CompilerPath", null);
			if (String.IsNullOrWhiteSpace(CompilerPath) || (GDC && !Path.GetFileName(CompilerPath).ToLower().Contains("gdc")))
				CompilerPath = GDC ? "gdc" : "dmd";
			else
				CompilerPath = Path.GetFullPath(CompilerPath);
			Result.CompilerPath = CompilerPath;

			string ArgsPath = VSDPOptions.GetOption<string>("CompilerArgsPath", "");
			if (!String.IsNullOrWhiteSpace(ArgsPath))
				Result.ArgumentsFile = Path.GetFullPath(Project.ProjectFolder + "\\" + ArgsPath);

			var Sources = new List<string>(BuildEngine.GetSourceFiles(Project));
			var ImportPaths = GetImportPaths(Project);
			var Libraries = new List<string>();

			foreach (ProjectNode Referenced in BuildEngine.GetReferencedProjects(Project))
			{
				// Modules are named either from the project folder or, with the assembly name in
				// front, from the folder holding it, so both are searched.
				string Folder = Path.GetFullPath(Referenced.ProjectFolder);
				ImportPaths.Add(Folder);
				ImportPaths.Add(Path.GetDirectoryName(Folder.TrimEnd('\\', '/')));

				BuildType RefType = BuildEngine.GetBuildType(Referenced);
				if ((RefType == BuildType.Library || RefType == BuildType.DLL) && (SkipLibraries || Referenced.GetBooleanProjectProperty("SkipLibraryStage")))
					Sources.AddRange(BuildEngine.GetSourceFiles(Referenced));
				else if (RefType == BuildType.Library)
					Libraries.Add(BuildEngine.GetOutputFile(Referenced, null, null, RefType));
				else if (RefType == BuildType.DLL)
				{
					// A DLL is linked through its import library, which implib makes beside it.
					string ImportLibrary = Path.ChangeExtension(BuildEngine.GetOutputFile(Referenced, null, null, RefType), ".lib");
					if (File.Exists(ImportLibrary))
						Libraries.Add(ImportLibrary);
				}
			}
			foreach (string Library in GetListProperty(Project, "LibraryIncludes"))
				Libraries.Add(Library);

			var Args = new List<string>();
			foreach (string Source in Sources.Distinct(StringComparer.InvariantCultureIgnoreCase))
				Args.Add(Quote(Source));
			if (GDC)
				AddGdcArguments(Result, Project, Args, ImportPaths);
			else
				AddDmdArguments(Result, Project, Args, ImportPaths);
			foreach (string Library in Libraries)
				Args.Add(Quote(Library));
			Args.AddRange(GetListProperty(Project, "AdditionalParameters"));
			Result.Arguments = Args;
			return Result;
		}

		private static void AddDmdArguments(BuildParameters Result, ProjectNode Project, List<string> Args, List<string> ImportPaths)
		{
			Args.Add(Quote("-of" + Result.OutputFile));
			Args.Add(Quote("-od" + Result.ObjectDirectory));
			if (Result.BuildType == BuildType.Library)
				Args.Add("-lib");
			else if (Result.BuildType == BuildType.DLL)
				Args.Add("-shared");
			// Libraries get interface files, so that the projects using them can import them.
			if (Result.BuildType == BuildType.Library || Result.BuildType == BuildType.DLL)
				Args.AddRange(new[] { "-H", Quote("-Hd" + Path.GetFullPath(Result.ObjectDirectory + "\\imports")) });
			if (Project.GetBooleanProjectProperty("GenerateDocumentation"))
				Args.AddRange(new[] { "-D", Quote("-Dd" + Path.GetFullPath(Result.ObjectDirectory + "\\docs")) });
			foreach (string ImportPath in ImportPaths)
				Args.Add(Quote("-I" + ImportPath));

			AddSwitch(Project, Args, "OptimizeCode", "-O");
			AddSwitch(Project, Args, "AllowInlining", "-inline");
			AddSwitch(Project, Args, "RemoveBoundaryChecks", "-noboundscheck");
			AddSwitch(Project, Args, "DisplayThreadLocal", "-vtls");
			AddSwitch(Project, Args, "CompileUnitTests", "-unittest");
			AddSwitch(Project, Args, "AddSymbolicDebugInfo", "-g");
			AddSwitch(Project, Args, "GenerateCodeCoverage", "-cov");
			AddSwitch(Project, Args, "CompileDebug", "-debug");
			AddSwitch(Project, Args, "ReleaseMode", "-release");
		}

		private static void AddGdcArguments(BuildParameters Result, ProjectNode Project, List<string> Args, List<string> ImportPaths)
		{
			// gdc makes no library itself: a Library is compiled into one object here, which
			// RunBuild then archives with ar.
			if (Result.BuildType == BuildType.Library)
				Args.AddRange(new[] { "-nostdlib", "-r", "-o", Quote(BuildEngine.GetGdcObject(Result)) });
			else
				Args.AddRange(new[] { "-o", Quote(Result.OutputFile) });
			if (Result.BuildType == BuildType.DLL)
				Args.AddRange(new[] { "-shared", "-fPIC" });
			if (Result.BuildType == BuildType.Library || Result.BuildType == BuildType.DLL)
				Args.AddRange(new[] { "-Hd", Quote(Path.GetFullPath(Result.ObjectDirectory + "\\imports")) });
			if (Project.GetBooleanProjectProperty("GenerateDocumentation"))
				Args.AddRange(new[] { "-fdoc", Quote("-fdoc-dir=" + Path.GetFullPath(Result.ObjectDirectory + "\\docs")) });
			foreach (string ImportPath in ImportPaths)
				Args.Add(Quote("-I" + ImportPath));
			// One line per message, so that RunBuild reads each as it reads dmd's.
			Args.Add("-fno-diagnostics-show-caret");

			AddSwitch(Project, Args, "OptimizeCode", "-O2");
			AddSwitch(Project, Args, "AllowInlining", "-finline-functions");
			AddSwitch(Project, Args, "RemoveBoundaryChecks", "-fbounds-check=off");
			AddSwitch(Project, Args, "DisplayThreadLocal", "-ftransition=tls");
			AddSwitch(Project, Args, "CompileUnitTests", "-funittest");
			AddSwitch(Project, Args, "AddSymbolicDebugInfo", "-g");
			AddSwitch(Project, Args, "GenerateCodeCoverage", "--coverage");
			AddSwitch(Project, Args, "CompileDebug", "-fdebug");
			AddSwitch(Project, Args, "ReleaseMode", "-frelease");
		}

		private static void AddSwitch(ProjectNode Project, List<string> Args, string PropertyName, string Switch)
		{
			if (Project.GetBooleanProjectProperty(PropertyName, false, true))
				Args.Add(Switch);
		}

		/// <summary>
		/// The project's folder and its ImportPaths, full, as the compiler is given them with -I.
		/// </summary>
		internal static List<string> GetImportPaths(ProjectNode Project)
		{
			var ImportPaths = new List<string>();
			ImportPaths.Add(Path.GetFullPath(Project.ProjectFolder));
			foreach (string ImportPath in GetListProperty(Project, "ImportPaths"))
				ImportPaths.Add(Path.GetFullPath(Path.IsPathRooted(ImportPath) ? ImportPath : Project.ProjectFolder + "\\" + ImportPath));
			return ImportPaths;
		}

		/// <summary>
		/// Reads a ';'-separated property, the form the property pages store lists in.
		/// </summary>
		private static IEnumerable<string> GetListProperty(ProjectNode Project, string PropertyName)
		{
			string Value = Project.GetProjectProperty(PropertyName, true);
			if (String.IsNullOrWhiteSpace(Value))
				return new string[0];
			return Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => c.Length > 0);
		}

		/// <summary>
		/// Paths reach here full, through Path.GetFullPath, and are quoted when they hold a space.
		/// </summary>
		internal static string Quote(string Argument)
		{
			return Argument.Contains(' ') ? "\"" + Argument + "\"" : Argument;
		}
	}

	public delegate void BuildStartedHandler(BuildParameters Parameters, Compiler Compiler);
	public delegate void BuildCompleteHandler(BuildResults Results);

	/// <summary>
	/// Runs the compiler over a project and reads its messages. Output goes where PrepareBuild puts
	/// it: the project's OutputPath, bin\x86\&lt;configuration&gt;.
	/// </summary>
	public static class BuildEngine
	{
		public static event BuildStartedHandler BuildStarted;
		public static event BuildCompleteHandler BuildComplete;

		/// <summary>
		/// DMD style, "file(line): Error: message" (a column may follow the line).
		/// </summary>
		static readonly Regex DmdMessage = new Regex(@"^(?<file>.+?)\((?<line>\d+)(,\d+)?\): (?<style>Error|Warning|Deprecation)?:?\s*(?<message>.*)$");
		/// <summary>
		/// gdc style, "file:line:column: error: message".
		/// </summary>
		static readonly Regex GdcMessage = new Regex(@"^(?<file>.+?):(?<line>\d+):(\d+:)? (?<style>error|warning|deprecation|note): (?<message>.*)$");

		/// <summary>
		/// Configuration null means the project's current one, whose output path PrepareBuild has
		/// set; AssemblyName and Type null mean the project's own.
		/// </summary>
		public static string GetOutputFile(ProjectNode Project, string AssemblyName, string Configuration, BuildType? Type)
		{
			string OutputPath = Configuration == null ? Project.GetProjectProperty("OutputPath", true) : null;
			// Where PrepareBuild puts a configuration's output.
			if (String.IsNullOrWhiteSpace(OutputPath))
				OutputPath = "bin\\x86\\" + (Configuration ?? Project.GetProjectProperty("Configuration", true));
			if (String.IsNullOrWhiteSpace(AssemblyName))
				AssemblyName = Project.GetProjectProperty("AssemblyName", true);
			if (String.IsNullOrWhiteSpace(AssemblyName))
				AssemblyName = Path.GetFileNameWithoutExtension(Project.ProjectFile);
			BuildType BuildType = Type ?? GetBuildType(Project);

			return Path.GetFullPath(Project.ProjectFolder + "\\" + OutputPath + "\\" + AssemblyName + "." + BuildType.GetExtension());
		}

		/// <summary>
		/// Up to date when the output exists and no source of the project or of a referenced project,
		/// and no referenced project's output, is newer than it.
		/// </summary>
		public static bool IsProjectUpToDate(ProjectNode Project)
		{
			string OutputFile = GetOutputFile(Project, null, null, null);
			if (!File.Exists(OutputFile))
				return false;
			DateTime Built = File.GetLastWriteTime(OutputFile);

			var Inputs = new List<string>(GetSourceFiles(Project));
			foreach (ProjectNode Referenced in GetReferencedProjects(Project))
			{
				Inputs.AddRange(GetSourceFiles(Referenced));
				Inputs.Add(GetOutputFile(Referenced, null, null, null));
			}
			return Inputs.All(c => !File.Exists(c) || File.GetLastWriteTime(c) <= Built);
		}

		/// <summary>
		/// Runs the build that Parameters describe. The command line and the compiler's output go to
		/// Log, or to the Build output pane when Log is null.
		/// </summary>
		public static BuildResults RunBuild(BuildParameters Parameters, TextWriter Log)
		{
			Action<string> Write = Text => { if (Log != null) Log.WriteLine(Text); else OutputWindow.Build.WriteLine(Text); };
			var Results = new BuildResults(Parameters);

			Directory.CreateDirectory(Parameters.ObjectDirectory);
			if (Parameters.ArgumentsFile != null)
				File.WriteAllLines(Parameters.ArgumentsFile, Parameters.Arguments);

			if (BuildStarted != null)
				BuildStarted(Parameters, Parameters.Compiler);

			int ExitCode = RunProcess(Parameters.CompilerPath, Parameters.Arguments, Parameters.Project.ProjectFolder, Write, Results.Output);
			if (ExitCode == 0 && Parameters.Compiler == Compiler.GDC && Parameters.BuildType == BuildType.Library)
			{
				if (File.Exists(Parameters.OutputFile))
					File.Delete(Parameters.OutputFile);
				RunProcess("ar", new List<string> { "rcs", BuildParameters.Quote(Parameters.OutputFile), BuildParameters.Quote(GetGdcObject(Parameters)) }, Parameters.Project.ProjectFolder, Write, Results.Output);
			}

			if (BuildComplete != null)
				BuildComplete(Results);
			return Results;
		}

		private static int RunProcess(string FileName, List<string> Arguments, string WorkingDirectory, Action<string> Write, List<BuildMessage> Messages)
		{
			Process Compiler = new Process();
			Compiler.StartInfo.FileName = FileName;
			Compiler.StartInfo.Arguments = String.Join(" ", Arguments);
			Compiler.StartInfo.WorkingDirectory = Path.GetFullPath(WorkingDirectory);
			Compiler.StartInfo.UseShellExecute = false;
			Compiler.StartInfo.CreateNoWindow = true;
			Compiler.StartInfo.RedirectStandardOutput = true;
			Compiler.StartInfo.RedirectStandardError = true;

			Write(FileName + " " + Compiler.StartInfo.Arguments);
			var Lines = new List<string>();
			DataReceivedEventHandler OnLine = (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
			Compiler.OutputDataReceived += OnLine;
			Compiler.ErrorDataReceived += OnLine;
			try
			{
				Compiler.Start();
			}
			catch (Exception e)
			{
				Lines.Add("Error: unable to start '" + FileName + "': " + e.Message);
				Write(Lines[0]);
				Messages.Add(ReadMessage(Lines[0]));
				return -1;
			}
			Compiler.BeginOutputReadLine();
			Compiler.BeginErrorReadLine();
			Compiler.WaitForExit();

			foreach (string Line in Lines)
			{
				Write(Line);
				if (!String.IsNullOrWhiteSpace(Line))
					Messages.Add(ReadMessage(Line));
			}
			return Compiler.ExitCode;
		}

		/// <summary>
		/// Reads a DMD or gdc style message line; any other line is a message with no file, an
		/// error when it says so.
		/// </summary>
		public static BuildMessage ReadMessage(string Line)
		{
			// gdc's form is tried first: it is the stricter of the two.
			Match Found = GdcMessage.Match(Line);
			if (!Found.Success)
				Found = DmdMessage.Match(Line);
			if (!Found.Success)
			{
				string Lower = Line.ToLower();
				MessageStyle Style = Lower.Contains("error:") ? MessageStyle.Error : Lower.Contains("warning:") ? MessageStyle.Warning : MessageStyle.Message;
				return new BuildMessage { File = null, LineNumber = 0, Message = Line.Trim(), Style = Style };
			}
			string Kind = Found.Groups["style"].Value.ToLower();
			return new BuildMessage
			{
				File = Found.Groups["file"].Value,
				LineNumber = int.Parse(Found.Groups["line"].Value),
				Message = Found.Groups["message"].Value,
				Style = Kind == "error" ? MessageStyle.Error : (Kind == "warning" || Kind == "deprecation") ? MessageStyle.Warning : MessageStyle.Message
			};
		}

		internal static BuildType GetBuildType(ProjectNode Project)
		{
			BuildType Type;
			// A project without a BuildType builds as the property page's default.
			if (!Enum.TryParse(Project.GetProjectProperty("BuildType", true), out Type))
				Type = BuildType.Console;
			return Type;
		}

		internal static string GetGdcObject(BuildParameters Parameters)
		{
			return Path.GetFullPath(Parameters.ObjectDirectory + "\\" + Path.GetFileNameWithoutExtension(Parameters.OutputFile) + ".obj");
		}

		/// <summary>
		/// The project's .d files, with full paths.
		/// </summary>
		internal static IEnumerable<string> GetSourceFiles(ProjectNode Project)
		{
			var Automation = (OAProject)Project.GetAutomationObject();
			foreach (EnvDTE.ProjectItem Item in Automation.GetFiles())
			{
				if (Item.FileCount != 1)
					continue;
				string FileName = Item.get_FileNames(1);
				if (Path.GetExtension(FileName).ToLower() == ".d")
					yield return Path.GetFullPath(Path.IsPathRooted(FileName) ? FileName : Project.ProjectFolder + "\\" + FileName);
			}
		}

		/// <summary>
		/// The loaded VSDP projects that Project references, found as EnumerateReferences finds them.
		/// </summary>
		internal static IEnumerable<ProjectNode> GetReferencedProjects(ProjectNode Project)
		{
			foreach (ReferenceNode Reference in Project.EnumerateReferences(false))
			{
				var DTE = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SDTE));
				string ReferencedFile = ((OAReferenceItem)Reference.GetAutomationObject()).get_FileNames(1);
				OAProject Found = DTE.Solution.EnumerateProjects().FirstOrDefault(p => p.FullName == ReferencedFile);
				if (Found != null && Found.Project != null)
					yield return Found.Project;
			}
		}
	}
}
