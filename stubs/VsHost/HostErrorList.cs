// Stand-in for Visual Studio's error list window: the Shell stand-in's ErrorListProvider tells it
// to refresh or show a provider's tasks; showing prints them on the console, one line each. It
// keeps the providers that reached it, so that the whole list can be shown when the user asks.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell;

namespace VsHost
{
    public class HostErrorList : IErrorListWindow
    {
        private readonly List<TaskProvider> Providers = new List<TaskProvider>();

        /// <summary>A console has nothing to redraw; the tasks are printed when the list is shown.</summary>
        public void Refresh(TaskProvider Provider)
        {
            if (!Providers.Contains(Provider))
                Providers.Add(Provider);
        }

        /// <summary>Shows the tasks of every provider that has reached the list.</summary>
        public void ShowAll()
        {
            foreach (var Provider in Providers)
                Show(Provider);
        }

        public void Show(TaskProvider Provider)
        {
            Refresh(Provider);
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
