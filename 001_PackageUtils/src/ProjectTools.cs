/*
 * Finds which project in the open solution holds a given file. It walks every automation project
 * and, recursively through folders, each project's file items. The walk is lazy, so it stops at
 * the first file whose full path matches.
 */
using System;
using System.IO;
using System.Collections.Generic;

using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;

namespace PackageUtils
{
    public static class ProjectTools
    {
        /// <summary>
        /// Returns null for a blank path, when no DTE service is available, or when no file
        /// matches. Paths are compared after full-path expansion and trimming, ignoring case.
        /// </summary>
        public static ProjectNode GetProjectOwning(string FilePath)
        {
            if (string.IsNullOrWhiteSpace(FilePath))
                return null;

            DTE IDE = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SDTE)) as DTE;
            if (IDE == null)
                return null;

            Solution ActiveSolution = IDE.Solution;

            // FileNames is indexed from 1 in the automation model, so index 1 is the item's first
            // file name.
            foreach (OAProject Project in ActiveSolution.EnumerateProjects())
                foreach (ProjectItem File in Project.GetFiles())
                    if (Path.GetFullPath(FilePath).Trim().Equals(Path.GetFullPath(File.FileNames[1]).Trim(),
                        StringComparison.InvariantCultureIgnoreCase))
                        return Project.Project;   // HIT!

            return null;
        }

        public static IEnumerable<OAProject> EnumerateProjects(this Solution Solution)
        {
            foreach (var Project in Solution.Projects)
                if (Project is OAProject)
                    yield return (OAProject)Project;
        }

        public static IEnumerable<ProjectItem> GetFiles(this Project Project)
        {
            return GetFilesInternal(Project.ProjectItems);
        }

        private static IEnumerable<ProjectItem> GetFilesInternal(this ProjectItems Items)
        {
            // Only file items are yielded and only folder items are descended into; other item
            // kinds are skipped along with any children.
            foreach (ProjectItem Item in Items)
                if (Item is OAFileItem)
                    yield return Item;
                else if (Item is OAFolderItem)
                    foreach (ProjectItem SubItem in GetFilesInternal(Item.ProjectItems))
                        yield return SubItem;
        }
    }
}
