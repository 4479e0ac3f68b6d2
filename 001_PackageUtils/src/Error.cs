using System;

using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;

namespace PackageUtils
{
    #region Errors and Warnings

    /// <summary>
    /// Represents an Error or a Warning, a specific location in a file where the Error/Warning is
    /// and the associated Project in which the error occurred.
    /// </summary>
    public class Error : IEquatable<Error>
    {
        /// <summary>Where in the file the error or warning is.</summary>
        public readonly ScopeSpan Span;
        /// <summary>A human readable (though technical) Description of the Error or Warning.</summary>
        public readonly string Description;
        /// <summary>The file in which the error occurred. Can be null.</summary>
        public readonly string ModulePath;
        /// <summary>Is this an Error or a Warning?</summary>
        public readonly ErrorType ErrorType;
        /// <summary>Visual Studio's classification for this error.</summary>
        public readonly TaskErrorCategory Category;

        public Error(ScopeSpan Span, string ModulePath, string Description, ErrorType ErrorType,
            TaskErrorCategory Category = TaskErrorCategory.Error)
        {
            this.Span = Span;
            this.Description = Description;
            // Blank paths become null and others become absolute, so Equals compares paths in one
            // form.
            this.ModulePath = string.IsNullOrWhiteSpace(ModulePath) ? null :
                System.IO.Path.GetFullPath(ModulePath);
            this.ErrorType = ErrorType;
            this.Category = Category;
        }

        /// <summary>
        /// Returns true if this error's description, span, path, and type all equal the other's;
        /// returns false for null or any mismatch.
        /// </summary>
        public bool Equals(Error other)
        {
            if (other != null && this.Description == other.Description)
                if ((this.Span == null ? other.Span == null : this.Span.Equals(other.Span))
                    && this.ModulePath == other.ModulePath && this.ErrorType == other.ErrorType
                    && this.Category == other.Category)
                    return true;

            return false;
        }

        /// <summary>
        /// Agrees with Equals, so an equal error finds this one's task in ErrorHandler's lookup. The
        /// span is left out: its Start and End follow edits while the error is a key.
        /// </summary>
        public override int GetHashCode()
        {
            return (Description == null ? 0 : Description.GetHashCode())
                ^ (ModulePath == null ? 0 : ModulePath.GetHashCode()) ^ (int)ErrorType ^ (int)Category;
        }
    }
    #endregion // Errors and Warnings
}
