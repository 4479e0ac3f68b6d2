// Stand-in for the managed project framework's package and project factory
// (Microsoft.VisualStudio.Project.ProjectPackage, ProjectFactory). The package registers its project
// factories with the host's SVsRegisterProjectTypes; the host asks a factory to create a project
// from a project file (or to clone a template into a new one).
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    public abstract class ProjectPackage : Microsoft.VisualStudio.Shell.Package
    {
        /// <summary>The help context of the package's projects.</summary>
        public abstract string ProductUserContext { get; }

        /// <summary>Registers the factory under its class GUID (the project type) with the host.</summary>
        public void RegisterProjectFactory(IVsProjectFactory factory)
        {
            var Registry = (IVsRegisterProjectTypes)GetService(typeof(SVsRegisterProjectTypes));
            Guid ProjectType = factory.GetType().GUID;
            uint Cookie;
            ErrorHandler.ThrowOnFailure(Registry.RegisterProjectType(ref ProjectType, factory, out Cookie));
        }
    }

    public abstract class ProjectFactory : IVsProjectFactory
    {
        protected ProjectFactory(Microsoft.VisualStudio.Shell.Package package)
        {
            Package = package;
        }

        public Microsoft.VisualStudio.Shell.Package Package { get; private set; }

        protected abstract ProjectNode CreateProject();

        /// <summary>Creates the project node and loads it from the file (with CPF_CLONEFILE, from a
        /// copy of the template at Location\Name).</summary>
        public ProjectNode CreateProject(string fileName, string location, string name, uint flags)
        {
            var Project = CreateProject();
            Project.Load(fileName, location, name, flags);
            return Project;
        }

        public int CanCreateProject(string pszFilename, uint grfCreateFlags, out int pfCanCreate)
        {
            pfCanCreate = System.IO.File.Exists(pszFilename) ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int CreateProject(string pszFilename, string pszLocation, string pszName, uint grfCreateFlags, ref Guid iidProject, out IntPtr ppvProject, out int pfCanceled)
        {
            var Project = CreateProject(pszFilename, pszLocation, pszName, grfCreateFlags);
            IntPtr Unknown = Marshal.GetIUnknownForObject(Project);
            try
            {
                pfCanceled = 0;
                return Marshal.QueryInterface(Unknown, ref iidProject, out ppvProject);
            }
            finally
            {
                Marshal.Release(Unknown);
            }
        }

        public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
        {
            return VSConstants.S_OK;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }
    }
}
