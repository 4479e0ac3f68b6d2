// Stand-in for the error list of Visual Studio's shell layer (TaskProvider, ErrorListProvider,
// ErrorTask, TaskErrorCategory). Tasks are kept in memory in the order they were added; Show and
// Refresh tell the host's error list window, when the host provides one.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public enum TaskErrorCategory
    {
        Error,
        Warning,
        Message
    }

    public class Task
    {
        public string Text { get; set; }
        public string Document { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public bool CanDelete { get; set; }
        /// <summary>
        /// Nothing in this stub raises Navigate; the shell's Task raises it from OnNavigate when
        /// the user goes to the task in the list.
        /// </summary>
        public event EventHandler Navigate;
    }

    public class ErrorTask : Task
    {
        public TaskErrorCategory ErrorCategory { get; set; }
        public IVsHierarchy HierarchyItem { get; set; }
    }

    /// <summary>Implemented by the host's error list window to show what a provider holds.</summary>
    public interface IErrorListWindow
    {
        void Refresh(TaskProvider Provider);
        void Show(TaskProvider Provider);
    }

    public class TaskProvider
    {
        private readonly IServiceProvider Provider;
        private int Suspended;

        public TaskProvider(IServiceProvider Provider)
        {
            this.Provider = Provider;
            Tasks = new TaskCollection();
        }

        public string ProviderName { get; set; }
        public Guid ProviderGuid { get; set; }
        public TaskCollection Tasks { get; private set; }

        private IErrorListWindow Window
        {
            get { return Provider == null ? null : Provider.GetService(typeof(IErrorListWindow)) as IErrorListWindow; }
        }

        public void SuspendRefresh()
        {
            Suspended++;
        }

        public void ResumeRefresh()
        {
            if (Suspended > 0)
                Suspended--;
        }

        public void Refresh()
        {
            if (Suspended == 0 && Window != null)
                Window.Refresh(this);
        }

        public void Show()
        {
            if (Window != null)
                Window.Show(this);
        }

        public class TaskCollection : IEnumerable<Task>
        {
            private readonly List<Task> Items = new List<Task>();

            public int Count { get { return Items.Count; } }
            public void Add(Task Task) { Items.Add(Task); }
            public bool Remove(Task Task) { return Items.Remove(Task); }
            public bool Contains(Task Task) { return Items.Contains(Task); }
            public IEnumerator<Task> GetEnumerator() { return Items.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
        }
    }

    public class ErrorListProvider : TaskProvider
    {
        public ErrorListProvider(IServiceProvider Provider) : base(Provider)
        {
        }
    }
}
