// Stand-in for Visual Studio's Add Reference > Projects, project property pages (set by name) and
// Start Debugging.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VsHost
{
    public static class HostProjectCommands
    {
        /// <summary>The open project whose name is given, or the solution's first (its startup
        /// project, as Visual Studio makes the first project added) when Name is null.</summary>
        public static IVsHierarchy FindProject(Host Host, string Name)
        {
            foreach (var Hierarchy in Host.Projects)
            {
                object Caption;
                Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out Caption);
                if (Name == null || String.Equals((string)Caption, Name, StringComparison.OrdinalIgnoreCase))
                    return Hierarchy;
            }
            throw new ArgumentException(Name == null ? "No project is open." : "No project " + Name + " is open.");
        }

        /// <summary>Drops the project's hierarchy from the host's open projects (Solution.Remove).</summary>
        internal static void Close(Host Host, EnvDTE.Project Project)
        {
            Host.Projects.RemoveAll(Hierarchy =>
            {
                object Automation;
                Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out Automation);
                return ((EnvDTE.Project)Automation).FullName == Project.FullName;
            });
        }

        /// <summary>Adds a reference from the project named (or the first) to another open project,
        /// the way the component selector's Projects tab hands it over.</summary>
        public static void AddReference(Host Host, string ReferencedFile, string ProjectName)
        {
            string File = Path.GetFullPath(ReferencedFile);
            var Referenced = Host.DTE.Solution.Projects.Cast<EnvDTE.Project>().FirstOrDefault(p => String.Equals(Path.GetFullPath(p.FullName), File, StringComparison.OrdinalIgnoreCase));
            if (Referenced == null)
                throw new ArgumentException("Open " + ReferencedFile + " first.");
            var Data = new VSCOMPONENTSELECTORDATA();
            Data.dwSize = (uint)Marshal.SizeOf(typeof(VSCOMPONENTSELECTORDATA));
            Data.type = VSCOMPONENTTYPE.VSCOMPONENTTYPE_Project;
            Data.bstrFile = Referenced.FullName;
            Data.bstrTitle = Referenced.Name;
            Data.bstrProjRef = Guid.NewGuid().ToString("B");
            IntPtr Pointer = Marshal.AllocCoTaskMem((int)Data.dwSize);
            try
            {
                Microsoft.VisualStudio.Shell.ComStructure.Write(Data, Pointer);
                var Result = new VSADDCOMPRESULT[1];
                ErrorHandler.ThrowOnFailure(((IVsComponentUser)FindProject(Host, ProjectName)).AddComponent(VSADDCOMPOPERATION.VSADDCOMPOP_ADD, 1, new[] { Pointer }, IntPtr.Zero, Result));
                Console.WriteLine("Referenced " + Referenced.Name + ": " + Result[0]);
            }
            finally
            {
                Microsoft.VisualStudio.Shell.ComStructure.Free<VSCOMPONENTSELECTORDATA>(Pointer);
                Marshal.FreeCoTaskMem(Pointer);
            }
        }

        /// <summary>Sets a property on the project's property page that shows it, as the page's grid
        /// does (a list property takes ';'-separated entries), and applies the page. As the project
        /// designer does, the page is given the configuration (Debug when none is named).</summary>
        public static void SetProperty(Host Host, string Name, string Text, string Configuration, string ProjectName)
        {
            var Project = (Microsoft.VisualStudio.Project.ProjectNode)FindProject(Host, ProjectName);
            foreach (Guid PageId in Project.GetPropertyPages())
            {
                var PageType = Host.Packages.Select(p => p.GetType().Assembly).Distinct().SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.GUID == PageId);
                var Page = PageType == null ? null : Activator.CreateInstance(PageType) as Microsoft.VisualStudio.Project.SettingsPage;
                var Property = Page == null ? null : TypeDescriptor.GetProperties(Page)[Name];
                if (Property == null || !Property.IsBrowsable)
                    continue;
                Page.SetObjects(1, new object[] { Project.ConfigProvider.GetProjectConfiguration(Configuration ?? "Debug") });
                object Value = Property.PropertyType == typeof(string[]) ? Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) : Property.Converter.ConvertFromInvariantString(Text);
                Property.SetValue(Page, Value);
                ErrorHandler.ThrowOnFailure(Page.Apply());
                Console.WriteLine(Project.Caption + " (" + Page.Name + ", " + (Configuration ?? "Debug") + "): " + Name + " = " + Text);
                return;
            }
            throw new ArgumentException("No property page of " + Project.Caption + " shows " + Name + ".");
        }

        /// <summary>Start Debugging: the project's configuration launches its output through the
        /// host's debugger. Returns whether it launched.</summary>
        public static bool DebugLaunch(Host Host, string Configuration, string ProjectName)
        {
            IVsCfgProvider Provider;
            IVsCfg Config;
            ErrorHandler.ThrowOnFailure(((IVsGetCfgProvider)FindProject(Host, ProjectName)).GetCfgProvider(out Provider));
            ErrorHandler.ThrowOnFailure(((IVsCfgProvider2)Provider).GetCfgOfName(Configuration, "", out Config));
            var Debuggable = (IVsDebuggableProjectCfg)Config;
            int CanLaunch;
            ErrorHandler.ThrowOnFailure(Debuggable.QueryDebugLaunch(0, out CanLaunch));
            if (CanLaunch == 0)
            {
                Console.WriteLine("The " + Configuration + " configuration cannot be launched for debugging.");
                return false;
            }
            return ErrorHandler.Succeeded(Debuggable.DebugLaunch(0));
        }
    }
}
