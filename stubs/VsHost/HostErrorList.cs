// Stand-in for Visual Studio's error list window: the Shell stand-in's ErrorListProvider tells it
// to refresh or show a provider's tasks; showing prints them on the console, one line each.
using System;
using Microsoft.VisualStudio.Shell;

namespace VsHost
{
    public class HostErrorList : IErrorListWindow
    {
        /// <summary>A console has nothing to redraw; the tasks are printed when the list is shown.</summary>
        public void Refresh(TaskProvider Provider)
        {
        }

        public void Show(TaskProvider Provider)
        {
            Console.WriteLine("[Error List] " + Provider.ProviderName + ": " + Provider.Tasks.Count + " task(s)");
            foreach (Task Task in Provider.Tasks)
            {
                var Error = Task as ErrorTask;
                string Category = Error == null ? "Task" : Error.ErrorCategory.ToString();
                // Lines and columns are kept zero-based and shown one-based, as the list shows them.
                Console.WriteLine("[Error List] " + (Task.Document ?? "") + "(" + (Task.Line + 1) + "," + (Task.Column + 1) + "): "
                    + Category + ": " + Task.Text);
            }
        }
    }
}
