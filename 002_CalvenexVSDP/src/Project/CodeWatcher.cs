/*
 * Sets HasChangedFiles when a file that belongs to the project, and is relevant to builds, is
 * created, changed or deleted anywhere under the project folder. The flag starts out true. This
 * class only ever sets it to true, so clearing it is up to callers, through the setter.
 * FileSystemWatcher raises its events on thread-pool threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calvenex.VSDP.Project;
using VSDP.Common;
using System.IO;

namespace Calvenex.VSDP.Project
{
	class CodeWatcher
	{
		public bool HasChangedFiles
		{
			get { return _HasChangedFiles; }
			set
			{
				_HasChangedFiles = value;
			}
		}
		/// <summary>
		/// Starting true makes the first read report changes before any file event has arrived.
		/// </summary>
		private bool _HasChangedFiles = true;
		FileSystemWatcher Watcher;

		VSDPProject Project;
		public CodeWatcher(VSDPProject Project)
		{
			this.Project = Project;
			Watcher = new FileSystemWatcher(Project.ProjectFolder + "\\");
			// This size is in bytes. A larger buffer holds more pending events during bursts of
			// writes before the watcher overflows.
			Watcher.InternalBufferSize = 40960;

			Watcher.Changed += new FileSystemEventHandler(Watcher_Changed);
			Watcher.Deleted += new FileSystemEventHandler(Watcher_Changed);
			Watcher.Created += new FileSystemEventHandler(Watcher_Changed);

			Watcher.IncludeSubdirectories = true;

			Watcher.NotifyFilter = NotifyFilters.FileName |
									NotifyFilters.DirectoryName |
									NotifyFilters.Attributes |
									NotifyFilters.Size |
									NotifyFilters.LastWrite |
									NotifyFilters.LastAccess |
									NotifyFilters.CreationTime |
									NotifyFilters.Security;
			Watcher.EnableRaisingEvents = true;
		}

		/// <summary>
		/// Entries are lowercase and have no leading dot. The empty entry lets files with no
		/// extension through.
		/// </summary>
		static HashSet<string> UsedExtensions = new HashSet<string>() { "", "d", "dd", "di", "def", "res" };

		void Watcher_Changed(object sender, FileSystemEventArgs e)
		{
			// Example: "C:\P\Foo.D" gives the extension "d", which is in the set. "x.txt" gives
			// "txt", which is not, so it is ignored.
			string FullName = Path.GetFullPath(e.FullPath).ToLower();
			string Extension = Path.GetExtension(FullName).ToLower();
			while (Extension.StartsWith("."))
				Extension = Extension.Substring(1);
			// If it's not used in the build process, but is related to the build project, then ignore it.
			if (!UsedExtensions.Contains(Extension) && !String.IsNullOrWhiteSpace(Extension))
				return;

			// A name with no extension may be a folder. A folder that was deleted no longer exists
			// here, so it goes on to the project lookup.
			if (Directory.Exists(FullName))
				return;

			Microsoft.VisualStudio.Shell.Interop.VSDOCUMENTPRIORITY[] Priority = new Microsoft.VisualStudio.Shell.Interop.VSDOCUMENTPRIORITY[1];
			Priority[0] = Microsoft.VisualStudio.Shell.Interop.VSDOCUMENTPRIORITY.DP_Standard;

			// If the file is not in our project, we don't care.
			int Found;
			uint ItemID;
			// Found is 1 only when the project holds this path. The lookup receives the lowercased
			// full path.
			Project.IsDocumentInProject(FullName, out Found, Priority, out ItemID);
			if (Found != 1)
				return;

			// Reset on all file events.
			this.HasChangedFiles = true;
		}
	}
}
