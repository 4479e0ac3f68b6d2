// Stand-in for Visual Studio's output window (SVsOutputWindow): panes are created by GUID and
// name; a pane keeps the text written to it and prints each line on the console after its name.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VsHost
{
    public class HostOutputWindow : IVsOutputWindow
    {
        private readonly Dictionary<Guid, HostOutputWindowPane> Panes = new Dictionary<Guid, HostOutputWindowPane>();

        /// <summary>The panes, in no particular order.</summary>
        public IEnumerable<HostOutputWindowPane> AllPanes
        {
            get { return Panes.Values; }
        }

        public int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane)
        {
            HostOutputWindowPane Pane;
            Panes.TryGetValue(rguidPane, out Pane);
            ppPane = Pane;
            return Pane == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }

        /// <summary>
        /// This stub ignores fInitVisible and fClearWithSolution, unlike Visual Studio, which uses
        /// them for the pane's first visibility and for clearing it with the solution.
        /// </summary>
        public int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution)
        {
            if (!Panes.ContainsKey(rguidPane))
                Panes.Add(rguidPane, new HostOutputWindowPane(pszPaneName));
            return VSConstants.S_OK;
        }

        public int DeletePane(ref Guid rguidPane)
        {
            return Panes.Remove(rguidPane) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }
    }

    public class HostOutputWindowPane : IVsOutputWindowPane
    {
        private readonly string Name;
        private readonly StringBuilder Content = new StringBuilder();

        public HostOutputWindowPane(string Name)
        {
            this.Name = Name;
        }

        public string PaneName
        {
            get { return Name; }
        }

        /// <summary>Everything written to the pane since it was last cleared.</summary>
        public string Text
        {
            get { return Content.ToString(); }
        }

        public int OutputString(string pszOutputString)
        {
            // A line is printed after the pane's name once it starts, as the pane's own text runs on.
            foreach (char c in pszOutputString)
            {
                if (Content.Length == 0 || Content[Content.Length - 1] == '\n')
                    Console.Write("[" + Name + "] ");
                Content.Append(c);
                Console.Write(c);
            }
            return VSConstants.S_OK;
        }

        public int OutputStringThreadSafe(string pszOutputString)
        {
            lock (Content)
                return OutputString(pszOutputString);
        }

        /// <summary>
        /// Activate and Hide only report success here, while Visual Studio shows or hides the pane.
        /// </summary>
        public int Activate() { return VSConstants.S_OK; }
        public int Hide() { return VSConstants.S_OK; }

        public int Clear()
        {
            Content.Clear();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// These throw here, while Visual Studio supports reading and renaming a pane; PaneName
        /// gives the name.
        /// </summary>
        public int GetName(ref string pbstrPaneName) { throw new NotSupportedException(); }
        public int SetName(string pszPaneName) { throw new NotSupportedException(); }
        public int FlushToTaskList() { throw new NotSupportedException(); }
        public int OutputTaskItemString(string pszOutputString, VSTASKPRIORITY nPriority, VSTASKCATEGORY nCategory, string pszSubcategory, int nBitmap, string pszFilename, uint nLineNum, string pszTaskItemText) { throw new NotSupportedException(); }
        public int OutputTaskItemStringEx(string pszOutputString, VSTASKPRIORITY nPriority, VSTASKCATEGORY nCategory, string pszSubcategory, int nBitmap, string pszFilename, uint nLineNum, string pszTaskItemText, string pszLookupKwd) { throw new NotSupportedException(); }
    }
}
