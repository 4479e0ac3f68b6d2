/*
 * Declares the change kinds passed to ScopeStringChangedDelegate callbacks and the ErrorType flags
 * that GetErrors masks against.
 */
using System;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;

namespace PackageUtils
{
    public enum ScopeStringChange
    {
        Added = 0,
        Removed = 1,
        Cleared = 2,
        BulkInsert = 3
    }

    public delegate void ScopeStringChangedDelegate(ScopeStringBuffer Sender, ScopeStringChange ChangeType, int Position, String Characters);

    /// <summary>
    /// Each value is a single bit, so filters combine with |, and All is 0x1F.
    /// </summary>
    [Flags]
    public enum ErrorType
    {
        None = 0x00,
        Compiler = 0x01,
        Parsing = 0x02,
        IntelliSense = 0x04,
        Build = 0x08,
        Exception = 0x10,
        All = Compiler | Parsing | IntelliSense | Build | Exception
    }
}
