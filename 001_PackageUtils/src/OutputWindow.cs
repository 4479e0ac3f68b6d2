/*
 * Writes text to named Visual Studio output panes and also to a shared list of extra TextWriters.
 * Each instance finds its pane once, in the constructor, and reuses a pane already made for the
 * same name in any letter case. Every write goes to the pane, then to each extra stream, then
 * brings the pane forward. Outside Visual Studio no pane is found, so the console is added to the
 * extra streams and output still appears there. The pane map and the stream list are static and
 * shared by all instances.
 */
using System;
using System.Collections.Generic;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PackageUtils
{
    #region OutputWindow

    public class OutputWindow
    {
        /// <summary>Used to house the additional streams that we wish to push output to.</summary>
        private static MultiStreamWriter AdditionalStreams = new MultiStreamWriter();
        /// <summary>Since we can't enumerate windows, we need to store them separately.</summary>
        private static Dictionary<string, IVsOutputWindowPane> CreatedWindows = new Dictionary<string, IVsOutputWindowPane>();

        private const string DefaultWindow = "VSDP";
        private const string BuildWindow = "Build";

        /// <summary>
        /// These instances are built in declaration order, after AdditionalStreams and
        /// CreatedWindows, which their constructors use, so those two fields must stay declared
        /// above them.
        /// </summary>
        public static readonly OutputWindow Default = new OutputWindow(DefaultWindow);
        public static readonly OutputWindow Parser = new OutputWindow("Parser");
        public static readonly OutputWindow Errors = new OutputWindow("Errors");
        public static readonly OutputWindow Build = new OutputWindow(BuildWindow);

        IVsOutputWindowPane Window = null;

        public OutputWindow(string WindowName)
        {
            if (CreatedWindows.TryGetValue(WindowName.ToLower(), out Window)) return;

            IVsOutputWindow outWindow = (IVsOutputWindow)Package.GetGlobalService(typeof(SVsOutputWindow));

            if (outWindow != null)
            {
                Guid paneGuid;

                // Only the exact names VSDP and Build map to the General and Build panes; any
                // other name gets a fresh random GUID, so a new pane is made for it.
                if (WindowName == DefaultWindow)
                    paneGuid = VSConstants.OutputWindowPaneGuid.GeneralPane_guid;
                else if (WindowName == BuildWindow)
                    paneGuid = VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid;
                else
                    paneGuid = Guid.NewGuid();

                // CreatePane and GetPane take the GUID by ref, hence the separate copies; GetPane
                // then returns the interface for the pane that was just created.
                Guid guidBuildOutput = paneGuid;
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(outWindow.CreatePane(ref guidBuildOutput, WindowName, 1, 0));

                Guid guidParserOutput = paneGuid;
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(outWindow.GetPane(ref guidParserOutput, out Window));
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(Window.Activate());

                CreatedWindows.Add(WindowName.ToLower(), Window);
            }
            else
            {
                string Message = "ERROR: Window was null! Probably not inside Visual Studio package. "
                    + "Writing to Console instead.";

                // The check stops the console being added twice when several panes are built
                // outside Visual Studio: nothing is cached in this branch, so each construction
                // reaches it again.
                if (!AdditionalStreams.Contains(Console.Out)) AdditionalStreams.Add(Console.Out);
                WriteOutput(Message + '\n');
            }
        }

        public void WriteOutput(string Text)
        {
            if (Window != null)
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(Window.OutputString(Text));

            for (int c = 0; c < AdditionalStreams.Count; c++)
            {
                System.IO.TextWriter Stream = AdditionalStreams[c];

                try
                {
                    Stream.Write(Text);
                    Stream.Flush();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Attempting to write to stream '" + Stream
                        + "' threw an exception. Details: '" + ex
                        + "'. Removed the stream to prevent future errors.");
                    AdditionalStreams.RemoveAt(c);
                    // Stepping back after RemoveAt keeps the stream that slid into this index from
                    // being skipped.
                    c--;
                }
            }

            Show();
        }

        public static void AddOutputWriter(System.IO.TextWriter Writer)
        {
            AdditionalStreams.Add(Writer);
        }

        public static bool RemoveOutputWriter(System.IO.TextWriter Writer)
        {
            return AdditionalStreams.Remove(Writer);
        }

        public void WriteLine(string Text)
        {
            WriteOutput(Text + '\n');
        }

        public void Clear()
        {
            if (Window != null)
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(Window.Clear());
        }

        public void Show()
        {
            if (Window != null)
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(Window.Activate());
        }

        public void Hide()
        {
            if (Window != null)
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(Window.Hide());
        }
    }
    #endregion // OutputWindow
}
