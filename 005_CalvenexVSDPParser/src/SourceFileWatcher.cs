using System;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
	using System;

	public static class SourceFileWatcher
	{
		public static event FileChangedEventArgs FileChanged;

		/// <summary>
		/// Does nothing when no solution is open, since there is then no directory to watch.
		/// </summary>
		public static void Initialize()
		{
			DTE dte = (DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SDTE));

			if (string.IsNullOrWhiteSpace(dte.Solution.FullName))
				return;

			Watcher = new FileSystemWatcher(Path.GetDirectoryName(dte.Solution.FullName), "*.d");

			// 1 MiB is used so that bursts of changes are less likely to overflow the buffer.
			Watcher.InternalBufferSize = 1048576;
			// The projects, and their modules, are in folders below the solution's.
			Watcher.IncludeSubdirectories = true;
			
			Watcher.Changed += Watcher_Changed;
			Watcher.EnableRaisingEvents = true;
		}

		private static void Watcher_Changed(object sender, FileSystemEventArgs e)
		{
			if (!File.Exists(e.FullPath))
				return;

			// Serializes reloads, because watcher events arrive on thread-pool threads.
			lock (SyncLock)
			{
				if (e.ChangeType == WatcherChangeTypes.Changed)
				{
					string text;
					try
					{
						text = File.ReadAllText(e.FullPath);
					}
					catch (IOException)
					{
						// Still open for writing elsewhere, or gone: the module is read again on its
						// next change.
						return;
					}

					Module scope = FileScopeManager.GetScope(e.FullPath, ParseStyle.None);

					ScopeStringBuffer initialText = scope.Span.GetFullText();

					// An unchanged file neither rewrites the buffer nor raises FileChanged.
					if (string.Equals(text, initialText.ToString(), StringComparison.InvariantCulture))
						return;	// NOTE: No changed.

					initialText.Clear();

					initialText.BulkInsert(0, text);

					// The module is parsed again from its new text, so its declarations follow it.
					FileScopeManager.ReparseScope(scope, ParseStyle.Identifiers);

					if (FileChanged != null)
						FileChanged(e.FullPath);
				}
			}
		}

		private static FileSystemWatcher Watcher;
		private static object SyncLock = new object();
	}
}
