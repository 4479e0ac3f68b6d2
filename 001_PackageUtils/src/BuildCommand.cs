/*
 * Describes a named build step and runs it. Execute picks a path by Type. The SystemCommand and
 * LaunchProgram paths both build a hidden, redirected ProcessStartInfo in GetStartInfo and hand it
 * to ExecuteProcess. ExecuteProcess waits for the child to exit, then sends each stderr line to
 * ErrorHandler as an error entry and each stdout line to the build output pane. Any exception
 * raised along the way is caught in Execute and recorded as one warning, so a failing step does
 * not propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PackageUtils
{
    public enum BuildCommandType
    {
        None,
        SystemCommand,
        CSharpScript,
        LaunchProgram
    }

    public class BuildCommand
    {
        [Description("The name of this command.")]
        public String Name { get; set; }

        [Description("The type of command to execute.")]
        public BuildCommandType Type { get; set; }

        [Description("Any arguments used for the command. For a SystemCommand, this is the command. A CSharpScript is the path to the script. LaunchProgram is the path to the program. The following environment variables are set for CSharpScript and LaunchProgram:\r\n\tIsShardPackage=1\r\n\tBuildSuccessful=[0/1]\r\n\tOutputFile={FullPathToBuiltProgram} [Project Only]\r\n\tProjectFile={FullPathToProject} [Project Only]\r\n\tConfiguration=[Debug/Release/{UserDefined}] [Project Only]")]
        public String Arguments { get; set; }

        /// <summary>
        /// Runs synchronously on the calling thread, and for process-based types returns only after
        /// the child exits. A null dictionary, a Type of None or an unknown value, a program that
        /// cannot be started, or a duplicate environment name all end in the catch below rather
        /// than escaping.
        /// </summary>
        public void Execute(Dictionary<String, String> EnvironmentVariables)
        {
            try
            {
                switch (Type)
                {
                    case BuildCommandType.None:
                        {
                            throw new ArgumentException("Type was set to None.");
                        }
                    case BuildCommandType.SystemCommand:
                        {
                            RunSystemCommand(EnvironmentVariables);
                            break;
                        }
                    case BuildCommandType.LaunchProgram:
                        {
                            LaunchProgram(EnvironmentVariables);
                            break;
                        }
                    case BuildCommandType.CSharpScript:
                        {
                            RunCSharpScript(EnvironmentVariables);
                            break;
                        }
                    default:
                        {
                            throw new ArgumentException("Unknown BuildCommandType '" + Type + "'.");
                        }
                }
            }
            catch (Exception e)
            {
                // The failure becomes a warning rather than an error, with no span or module path,
                // and the exception's message appended after the step's Name.
                ErrorHandler.AddError(new Error(Span: null, ModulePath: null,
                    Description: "Execution of BuildCommand " + Name + " failed. " + e.Message,
                    ErrorType: ErrorType.Build,
                    Category: TaskErrorCategory.Warning));
            }
        }

        /// <summary>
        /// Only shows a critical message box, so no script is run and the environment variables go
        /// unused.
        /// </summary>
        private void RunCSharpScript(Dictionary<String, String> EnvironmentVariables)
        {
            VsShellUtilities.ShowMessageBox(
                ServiceProvider.GlobalProvider,
                "C# Scripts Not Yet Implemented",
                "Not Implemented",
                OLEMSGICON.OLEMSGICON_CRITICAL,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        /// <summary>
        /// Arguments holds the program's own path here, and the child gets no command-line
        /// arguments.
        /// </summary>
        private void LaunchProgram(Dictionary<String, String> EnvironmentVariables)
        {
            ExecuteProcess(GetStartInfo(FileName: Arguments, Arguments: null, EnvironmentVariables: EnvironmentVariables));
        }

        /// <summary>
        /// UseShellExecute must be false for the redirection and the custom environment to take
        /// effect. The environment collection starts with this process's variables, and Add throws
        /// on a name already present, so caller entries must avoid inherited names and
        /// IsShardPackage; otherwise Execute reports a warning.
        /// </summary>
        private ProcessStartInfo GetStartInfo(String FileName, String Arguments, Dictionary<String, String> EnvironmentVariables)
        {
            var StartInfo = new ProcessStartInfo()
            {
                UseShellExecute = false,
                FileName = FileName,
                Arguments = Arguments,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            //Assign The Parameters
            StartInfo.EnvironmentVariables.Add("IsShardPackage", "1");

            EnvironmentVariables.ToList().ForEach(c =>
            {
                StartInfo.EnvironmentVariables.Add(c.Key, c.Value);
            });

            return StartInfo;
        }

        private void ExecuteProcess(ProcessStartInfo StartInfo)
        {
            //Start The Process
            var Process = new Process();
            Process.StartInfo = StartInfo;
            Process.Start();
            // Both redirected streams are read while the process runs, so one that writes more
            // than the pipe buffer holds is not left blocked while this waits for it.
            var ErrorText = Process.StandardError.ReadToEndAsync();
            var OutputText = Process.StandardOutput.ReadToEndAsync();
            // Blocks until the child exits, and only then are the already-started reads collected
            // through Result, so all stderr lines are reported before any stdout line is written.
            Process.WaitForExit();
            String Output;
            var ErrorReader = new StringReader(ErrorText.Result);
            while ((Output = ErrorReader.ReadLine()) != null)
            {
                // Each stderr line becomes an Error-category entry whose ModulePath is the
                // launched file, which is "cmd" for system commands, and AddError drops a line
                // whose entry equals one already listed.
                ErrorHandler.AddError(new Error(
                    Span: null,
                    ModulePath: StartInfo.FileName,
                    Description: Output,
                    ErrorType: ErrorType.Build,
                    Category: TaskErrorCategory.Error));
            }

            var OutputReader = new StringReader(OutputText.Result);
            while ((Output = OutputReader.ReadLine()) != null)
            {
                // Each stdout line is tagged with the step's Name, e.g. "Copy Output: 1 file(s)
                // copied."
                OutputWindow.Build.WriteLine(Name + " Output: " + Output);
            }
        }

        private void RunSystemCommand(Dictionary<String, String> EnvironmentVariables)
        {
            // The /c switch makes cmd run the text and then exit, e.g. Arguments "copy a.txt
            // b.txt" runs cmd /c copy a.txt b.txt, so WaitForExit returns once the command
            // finishes.
            ExecuteProcess(GetStartInfo(FileName: "cmd",
                Arguments: "/c " + Arguments,
                EnvironmentVariables: EnvironmentVariables));
        }
    }
}
