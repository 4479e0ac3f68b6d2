// Stand-in for Visual Studio's own windows the menu, node and options jobs go through: New Solution,
// Add > Class..., the project's property pages and Tools > Options.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;

namespace VsHost
{
    public static class HostDialogs
    {
        public const string Help = @"  new-solution DIR NAME     File > New > Solution: NAME.sln in DIR
  add-class [FOLDER]        Add > Class... on the first project's node (or its FOLDER's node)
  properties [CONFIG]       Project > Properties of the first project (Debug when no CONFIG)
  tools-options             Tools > Options";

        /// <summary>Runs one of these commands; false when the line is none of them.</summary>
        public static bool Run(Host Host, string[] Words)
        {
            switch (Words[0])
            {
                case "new-solution":
                    Host.DTE.HostSolution.Create(Words[1], Words[2]);
                    Console.WriteLine("Solution " + Host.DTE.Solution.FullName);
                    return true;
                case "add-class":
                    AddClass(Host, Words.Length > 1 ? Words[1] : null);
                    return true;
                case "properties":
                    ShowPropertyPages(Host, Words.Length > 1 ? Words[1] : "Debug");
                    return true;
                case "tools-options":
                    ShowOptions(Host);
                    return true;
            }
            return false;
        }

        /// <summary>The node's command: the hierarchy is asked to run Add Class on the item, as the
        /// solution explorer's context menu does.</summary>
        private static void AddClass(Host Host, string Folder)
        {
            var Project = (ProjectNode)HostProjectCommands.FindProject(Host, null);
            HierarchyNode Node = Project;
            if (Folder != null)
                Node = Project.Descendants().OfType<FolderNode>().First(f => String.Equals(f.Url.TrimEnd('\\', '/'), System.IO.Path.Combine(Project.ProjectFolder, Folder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
            Guid Std97 = VSConstants.CMDSETID.StandardCommandSet97_guid;
            int Result = ((Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy)Project).ExecCommand(Node.ID, ref Std97, (uint)VSConstants.VSStd97CmdID.AddClass, 0, IntPtr.Zero, IntPtr.Zero);
            Console.WriteLine("Add Class on " + (Folder ?? Project.Caption) + ": " + (Result == VSConstants.S_OK ? "done" : "0x" + Result.ToString("X8")));
        }

        /// <summary>The property pages' window: a tab for each page, OK applies and closes, Apply
        /// applies the dirty pages and saves the project.</summary>
        private static void ShowPropertyPages(Host Host, string Configuration)
        {
            var Project = (ProjectNode)HostProjectCommands.FindProject(Host, null);
            // Every page gets this one configuration, Debug unless a name is given, whereas Visual
            // Studio's window lets the configuration be switched and can pass several
            // configurations at once.
            var Config = Project.ConfigProvider.GetProjectConfiguration(Configuration);
            var Registered = Host.Packages.SelectMany(p => p.GetType().GetCustomAttributes(typeof(ProvideObjectAttribute), true).Cast<ProvideObjectAttribute>()).ToList();
            var Pages = new List<IPropertyPage>();
            using (var Window = new Form { Text = Project.Caption + " Property Pages (" + Configuration + ")", ClientSize = new System.Drawing.Size(560, 460), StartPosition = FormStartPosition.CenterScreen })
            {
                var Tabs = new TabControl { Dock = DockStyle.Fill };
                var Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
                var ApplyButton = new Button { Text = "Apply", Enabled = false };
                var CancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var OkButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
                Buttons.Controls.AddRange(new Control[] { ApplyButton, CancelButton, OkButton });
                Window.Controls.Add(Tabs);
                Window.Controls.Add(Buttons);
                Window.AcceptButton = OkButton;
                Window.CancelButton = CancelButton;
                var Site = new PageSite(() => ApplyButton.Enabled = Pages.Any(p => p.IsPageDirty() == VSConstants.S_OK));
                // The pages are made in the shown window: a grid put into a tab before the window
                // shows stays blank under Mono.
                Window.Load += (s, e) =>
                {
                    foreach (Guid Id in Project.GetPropertyPages())
                    {
                        // A page is found only among the ProvideObject attributes on loaded
                        // package classes, and a page with no such attribute is skipped without a
                        // message, whereas Visual Studio creates it from its class registration.
                        var Registration = Registered.FirstOrDefault(r => r.ObjectType.GUID == Id);
                        if (Registration == null)
                            continue;
                        var Page = (IPropertyPage)Activator.CreateInstance(Registration.ObjectType);
                        var Info = new PROPPAGEINFO[1];
                        Page.SetPageSite(Site);
                        Page.SetObjects(1, new object[] { Config });
                        Page.GetPageInfo(Info);
                        var Tab = new TabPage(Info[0].pszTitle);
                        Tabs.TabPages.Add(Tab);
                        Page.Activate(Tab.Handle, new RECT[1], 1);
                        Page.Show(1);
                        Pages.Add(Page);
                    }
                };
                Action Apply = () =>
                {
                    foreach (var Page in Pages.Where(p => p.IsPageDirty() == VSConstants.S_OK))
                        Console.WriteLine("Applied " + Page.GetType().Name + ": " + (Page.Apply() == VSConstants.S_OK ? "S_OK" : "failed"));
                    Project.Save();
                    Console.WriteLine("Saved " + Project.ProjectFile);
                    ApplyButton.Enabled = Pages.Any(p => p.IsPageDirty() == VSConstants.S_OK);
                };
                ApplyButton.Click += (s, e) => Apply();
                if (Window.ShowDialog() == DialogResult.OK && Pages.Any(p => p.IsPageDirty() == VSConstants.S_OK))
                    Apply();
                foreach (var Page in Pages)
                    Page.Deactivate();
            }
        }

        /// <summary>Tools > Options: the registered pages under their categories; a page's values
        /// are set as its grid is edited.</summary>
        private static void ShowOptions(Host Host)
        {
            // Unlike Visual Studio, which offers Cancel and on OK has each page apply and save its
            // settings, this window has only OK and calls nothing on the pages when it closes.
            using (var Window = new Form { Text = "Options", ClientSize = new System.Drawing.Size(720, 480), StartPosition = FormStartPosition.CenterScreen })
            {
                var Tree = new TreeView { Dock = DockStyle.Left, Width = 160, HideSelection = false };
                var Grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
                var Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
                var OkButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
                Buttons.Controls.Add(OkButton);
                Window.Controls.Add(Grid);
                Window.Controls.Add(Tree);
                Window.Controls.Add(Buttons);
                Window.AcceptButton = OkButton;
                foreach (var Registration in Host.OptionPageRegistrations)
                {
                    var Category = Tree.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == Registration.CategoryName) ?? Tree.Nodes.Add(Registration.CategoryName);
                    Category.Nodes.Add(new TreeNode(Registration.PageName) { Tag = Host.GetOptionPage(Registration.CategoryName, Registration.PageName) });
                }
                Tree.AfterSelect += (s, e) => Grid.SelectedObject = e.Node.Tag;
                Tree.ExpandAll();
                if (Tree.Nodes.Count > 0 && Tree.Nodes[0].Nodes.Count > 0)
                    Tree.SelectedNode = Tree.Nodes[0].Nodes[0];
                Window.ShowDialog();
            }
        }

        /// <summary>The page site: a page says it became dirty or clean.</summary>
        private class PageSite : IPropertyPageSite
        {
            private readonly Action StatusChanged;

            public PageSite(Action StatusChanged)
            {
                this.StatusChanged = StatusChanged;
            }

            /// <summary>
            /// The flags are ignored here, and every page's dirty state is asked again, whereas
            /// Visual Studio's frame acts on the dirty, validate and clean flags the page passes.
            /// </summary>
            public void OnStatusChange(uint dwFlags)
            {
                StatusChanged();
            }

            /// <summary>
            /// This stub always reports locale 0 and never passes the user interface locale to the
            /// pages.
            /// </summary>
            public void GetLocaleID(out uint pLocaleID) { pLocaleID = 0; }
            public void GetPageContainer(out object ppunk) { throw new NotSupportedException(); }
            /// <summary>
            /// S_FALSE means no key is ever handled here, so pages get no accelerator handling from
            /// the site.
            /// </summary>
            public int TranslateAccelerator(MSG[] pMsg) { return VSConstants.S_FALSE; }
        }
    }
}
