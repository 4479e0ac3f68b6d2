using System;

namespace VSDP.Common
{
    /// <summary>
    /// The command targets a command filter may act on.
    /// </summary>
    [Flags]
    public enum FilterTarget
    {
        None = 0,
        Project = 1,
        Folder = 2,
        FileTextView = 4,
        FileNode = 8,
        /// <summary>
        /// Union of all four single-bit targets, so a new target needs its own bit and an update
        /// here.
        /// </summary>
        All = Project | Folder | FileTextView | FileNode
    }
}
