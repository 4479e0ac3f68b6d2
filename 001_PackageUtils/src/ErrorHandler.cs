/*
 * Keeps one process-wide Visual Studio error list and its bookkeeping, all guarded by a single
 * lock object. Errors holds the entries currently shown, and TaskLookup maps each shown entry to
 * its ErrorTask. HiddenErrors holds entries that HideAll took off the list until UnHideAll puts
 * them back through AddError. RemoveAll, HideAll and UnHideAll wrap their loops in SuspendRefresh
 * and ResumeRefresh and call the single-entry methods, re-entering the lock, which Monitor permits
 * on the owning thread. Clicking a task opens its document at the line and column worked out from
 * the error's span.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PackageUtils
{
    public static class ErrorHandler
    {
        /// <summary>
        /// Runs before the class is first used: the provider gets a fresh GUID on each load, and
        /// every collection starts empty.
        /// </summary>
        static ErrorHandler()
        {
            _ErrorList = new ErrorListProvider(ServiceProvider.GlobalProvider)
            {
                ProviderName = "Calvenex ErrorHandler",
                ProviderGuid = Guid.NewGuid()
            };

            TaskLookup = new Dictionary<Error, ErrorTask>();
            HiddenErrors = new List<Error>();
            Errors = new List<Error>();
            EncounteredException = false;
            SyncLock = new object();
        }

        public static ErrorListProvider ErrorList
        {
            get
            {
                return _ErrorList;
            }
        }

        private static ErrorListProvider _ErrorList { get; set; }
        private static Dictionary<Error, ErrorTask> TaskLookup { get; set; }
        private static List<Error> HiddenErrors { get; set; }
        private static List<Error> Errors { get; set; }
        /// <summary>
        /// Set once the provider refuses a task; from then on CreateTask stops trying, and every
        /// later entry goes only to the console.
        /// </summary>
        private static bool EncounteredException { get; set; }
        private static Object SyncLock { get; set; }

        /// <summary>
        /// Returns false and changes nothing when an equal entry is already shown; only Errors is
        /// checked for duplicates, not HiddenErrors.
        /// </summary>
        public static bool AddError(Error Error)
        {
            lock (SyncLock)
            {
                //See if the error is already listed
                if (Errors.Any(c => c.Equals(Error)))
                {
                    return false;
                }

                //Cache the error
                Errors.Add(Error);

                //Create the error task
                var Task = CreateTask(Error.ModulePath,
                    Error.Span,
                    Error.Description,
                    Error.Category,
                    Error.ErrorType);

                //Cache the Error to Task
                if (Task != null)
                {
                    TaskLookup.Add(Error, Task);
                }
                _ErrorList.Refresh();
                return true;
            }
        }

        /// <summary>
        /// Does nothing for an error that is not shown. A task the provider no longer holds, as
        /// when the user deleted it from the error list, only loses its lookup.
        /// </summary>
        public static void RemoveError(Error Error)
        {
            ErrorTask Task;

            lock (SyncLock)
            {
                // The entry leaves Errors before its task is looked up, so even the no-lookup
                // branch below ends with it off the shown list.
                if (!Errors.Remove(Error))
                {
                    return;
                }

                if (TaskLookup.TryGetValue(Error, out Task))
                {
                    //Remove the error target from the list of errors (tasks for the error list provider)
                    if (_ErrorList.Tasks.Contains(Task))
                    {
                        _ErrorList.Tasks.Remove(Task);
                    }

                    //Now that the task has been removed, also remove the lookup.
                    TaskLookup.Remove(Error);

                    _ErrorList.Refresh();
                }
                else
                {
                    // Reached for entries whose CreateTask returned null and so never got a
                    // lookup.
                    OutputWindow.Errors.WriteLine("Did not find a task lookup to remove for error " + Error + ".");
                }
            }
        }

        public static void ForceRefresh()
        {
            _ErrorList.Refresh();
        }

        public static void ClearAllBuildErrors()
        {
            RemoveAll(c => c.ErrorType == ErrorType.Compiler || c.ErrorType == ErrorType.Build);
        }

        /// <summary>
        /// The method is lazily evaluated: the lock is taken on the first MoveNext and held until
        /// enumeration ends or the enumerator is disposed, so a caller that stops early must
        /// dispose it, as foreach does.
        /// </summary>
        public static IEnumerable<Error> GetErrors(ErrorType Type = ErrorType.All, String ModulePath = null)
        {
            bool Locked = false;
            if (ModulePath != null)
            {
                // The filter is made absolute, lower-cased and trimmed, and stored paths are then
                // matched ignoring case. Errors with a null ModulePath are returned only when no
                // filter is given.
                ModulePath = Path.GetFullPath(ModulePath).ToLower().Trim();
            }

            try
            {
                Monitor.Enter(SyncLock, ref Locked);
                for (int i = 0; i < Errors.Count; i++)
                {
                    var Error = Errors[i];
                    // Type is a flag mask. With Compiler | Build (0x09), a Parsing entry (0x02)
                    // gives 0 and is skipped; an entry whose own type is None never matches, even
                    // under All.
                    if ((Type & Error.ErrorType) == 0)
                    {
                        continue;
                    }

                    if (ModulePath == null ||
                        (Error.ModulePath != null &&
                        String.Equals(Error.ModulePath, ModulePath, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        yield return Error;
                    }
                }
            }
            finally
            {
                if (Locked)
                {
                    Monitor.Exit(SyncLock);
                }
            }
        }

        /// <summary>
        /// Tests shown entries first and hidden ones second, which is why ClearAllBuildErrors
        /// removes compiler and build entries from both lists.
        /// </summary>
        public static void RemoveAll(Predicate<Error> Selector)
        {
            lock (SyncLock)
            {
                _ErrorList.SuspendRefresh();

                // Pass 0 walks Errors, where RemoveError drops both the entry and its task. Pass 1
                // walks HiddenErrors, whose entries have no task and are simply removed.
                for (int c = 0; c < 2; c++)
                {
                    List<Error> Items = c == 0 ? Errors : HiddenErrors;

                    for (int i = 0; i < Items.Count; i++)
                    {
                        var Error = Items[i];
                        if (Selector(Error))
                        {
                            if (c == 0)
                            {
                                RemoveError(Error);
                            }
                            else
                            {
                                Items.RemoveAt(i);
                            }
                            // A removal shifts the next entry into index i, so i steps back to
                            // recheck that slot: with [A, B, C] and A and B selected, i is 0 for
                            // A, B and C in turn.
                            i--;
                        }
                    }
                }

                // Refreshes are held back while the loop runs and done once here, not once for
                // each removed task.
                _ErrorList.ResumeRefresh();
                _ErrorList.Refresh();
            }
        }

        public static void HideAll(Predicate<Error> Selector)
        {
            lock (SyncLock)
            {
                _ErrorList.SuspendRefresh();

                for (int i = 0; i < Errors.Count; i++)
                {
                    var Error = Errors[i];
                    if (Selector(Error))
                    {
                        RemoveError(Error);
                        // RemoveError has already taken the entry out of Errors, hence the i--
                        // below, and an equal entry already hidden is not stored twice.
                        if (!HiddenErrors.Any(d => Error.Equals(d)))
                        {
                            HiddenErrors.Add(Error);
                        }
                        i--;
                    }
                }

                _ErrorList.ResumeRefresh();
                _ErrorList.Refresh();
            }
        }

        public static void UnHideAll(Predicate<Error> Selector)
        {
            lock (SyncLock)
            {
                _ErrorList.SuspendRefresh();

                // Each match is removed from the hidden list first and then re-added through
                // AddError, which creates a new task for it.
                for (int i = 0; i < HiddenErrors.Count; i++)
                {
                    var Error = HiddenErrors[i];
                    if (Selector(Error))
                    {
                        //Remove from the hidden errors
                        HiddenErrors.RemoveAt(i);
                        i--;
                        //Add back to the main errors
                        AddError(Error);
                    }
                }

                _ErrorList.ResumeRefresh();
                _ErrorList.Refresh();
            }
        }

        private static ErrorTask CreateTask(String ModulePath,
            ScopeSpan Span,
            String Description,
            TaskErrorCategory Category,
            ErrorType Type)
        {
            lock (SyncLock)
            {
                //Create the error task
                var ErrorTask = new ErrorTask();
                // The user can delete only IntelliSense and Parsing tasks from the list; compiler,
                // build and exception entries stay until code removes them.
                ErrorTask.CanDelete = Type == ErrorType.IntelliSense || Type == ErrorType.Parsing;
                // Document is made absolute so navigation can open it; a null path leaves the task
                // with no document, and Task_Navigate then does nothing.
                ErrorTask.Document = ModulePath == null ? null : Path.GetFullPath(ModulePath);
                ErrorTask.ErrorCategory = Category;
                ErrorTask.Text = Description;
                ErrorTask.HierarchyItem = ProjectTools.GetProjectOwning(ModulePath);

                //Handle navigation when the errot task is clicked
                ErrorTask.Navigate += Task_Navigate;

                //Calculate line & column #'s for the task
                int Line, Column;
                if (Span == null)
                {
                    Line = 0;
                    Column = 0;
                }
                else
                {
                    // Turns the span's start offset within its full text into a zero-based line
                    // and column.
                    GetLineAndColumn(Span.GetFullText().ToString(), Span.Start, out Line, out Column);
                }

                ErrorTask.Line = Line;
                ErrorTask.Column = Column;

                //Add the error to the task provider
                if (!EncounteredException)
                {
                    try
                    {
                        // On success the task is returned for the lookup. An
                        // InvalidOperationException disables the provider for all later calls and
                        // falls through to the console line.
                        _ErrorList.Tasks.Add(ErrorTask);
                        return ErrorTask;
                    }
                    catch (InvalidOperationException)
                    {
                        EncounteredException = true;
                    }
                }

                Console.WriteLine("Error: " + Description + " in " + ModulePath + ".");
                return null;
            }
        }

        private static void Task_Navigate(object sender, EventArgs e)
        {
            var Task = (ErrorTask)sender;
            if (String.IsNullOrWhiteSpace(Task.Document))
            {
                return;
            }

            uint ItemID;
            IVsWindowFrame Frame;
            IVsUIHierarchy Hierarchy;
            IVsTextView View;
            VsShellUtilities.OpenDocument(
                ServiceProvider.GlobalProvider,
                Task.Document,
                Guid.Empty,
                out Hierarchy,
                out ItemID,
                out Frame,
                out View);

            if (View != null)
            {
                // Line and Column are stored zero-based, as the text view expects, so they are
                // passed unchanged.
                View.CenterLines(Task.Line, 1);
                View.SetCaretPos(Task.Line, Task.Column);
            }
            else
            {
                VsShellUtilities.ShowMessageBox(
                    ServiceProvider.GlobalProvider,
                    "Unable to navigate to error. TextView when opening document was null.",
                    "Navigation Error",
                    OLEMSGICON.OLEMSGICON_WARNING,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        private static void GetLineAndColumn(String Text, int Index, out int Line, out int Column)
        {
            Line = 0;
            Column = 0;

            for (int i = 0; i < Index; i++)
            {
                var Character = Text[i];
                if (Character == '\n')
                {
                    Line++;
                    Column = 0;
                }
                else
                {
                    Column++;
                }
            }
        }

        public static void ShowErrors()
        {
            _ErrorList.Show();
        }
    }
}
