using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;

namespace VSDP.Common
{
    /// <summary>
    /// A filter handles commands for its Owner node, passing anything it does not handle to Next.
    /// </summary>
    public interface IVSDPCommandTarget : IOleCommandTarget
    {
        /// <summary>
        /// Gets and sets the next command target in the command filter chain.
        /// </summary>
        IOleCommandTarget Next
        {
            // A null Next leaves the filter as the last link in the chain.
            get;
            set;
        }

        /// <summary>
        /// Gets the allowed command targets for this filter
        /// </summary>
        FilterTarget AllowedTargets
        {
            get;
        }

        /// <summary>
        /// Gets the command owner, which is a Hierarchy node.
        /// </summary>
        HierarchyNode Owner
        {
            get;
            set;
        }
    }
}
