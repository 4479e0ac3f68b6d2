/*
 * Wraps a VSDPProject as a COM-visible automation object, adding nothing to OAProject.
 */
namespace Calvenex.VSDP.Project
{
    using Microsoft.VisualStudio.Project.Automation;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    public class VSDPOAProject : OAProject
    {
        public VSDPOAProject(VSDPProject project)
            : base(project)
        {
        }
    }
}
