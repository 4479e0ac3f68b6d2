// Stand-in for the managed project framework's SettingsPage (Microsoft.VisualStudio.Project): the
// base of a project property page. The host hands it the project's configurations (or the project)
// through IPropertyPage.SetObjects; the page reads its values (BindProperties), shows its own
// properties in a property grid, and writes them back on Apply (ApplyChanges).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.OLE.Interop;

namespace Microsoft.VisualStudio.Project
{
    public abstract class SettingsPage : IPropertyPage
    {
        private readonly List<ProjectConfig> Configs = new List<ProjectConfig>();
        private IPropertyPageSite Site;
        private PropertyGrid Grid;
        private bool _IsDirty;

        [Browsable(false)]
        public string Name { get; set; }

        [Browsable(false)]
        public ProjectNode ProjectMgr { get; private set; }

        /// <summary>Set when a shown value changes; tells the page site so that Apply is offered.</summary>
        [Browsable(false)]
        public bool IsDirty
        {
            get { return _IsDirty; }
            set
            {
                if (_IsDirty == value)
                    return;
                _IsDirty = value;
                if (Site != null)
                    Site.OnStatusChange((uint)(value ? PROPPAGESTATUS.PROPPAGESTATUS_DIRTY | PROPPAGESTATUS.PROPPAGESTATUS_VALIDATE : PROPPAGESTATUS.PROPPAGESTATUS_CLEAN));
            }
        }

        public virtual string GetClassName()
        {
            return GetType().FullName;
        }

        protected abstract void BindProperties();

        protected abstract int ApplyChanges();

        /// <summary>The property in the first configuration the page shows.</summary>
        protected string GetConfigProperty(string propertyName)
        {
            return Configs.Count == 0 ? null : Configs[0].GetConfigurationProperty(propertyName, true);
        }

        /// <summary>Sets the property in every configuration the page shows.</summary>
        protected void SetConfigProperty(string propertyName, string propertyValue)
        {
            foreach (var Config in Configs)
                Config.SetConfigurationProperty(propertyName, propertyValue);
        }

        #region IPropertyPage

        public virtual void SetObjects(uint cObjects, object[] ppunk)
        {
            Configs.Clear();
            ProjectMgr = null;
            for (int i = 0; i < cObjects && ppunk != null && i < ppunk.Length; i++)
            {
                var Config = ppunk[i] as ProjectConfig;
                if (Config != null)
                {
                    Configs.Add(Config);
                    ProjectMgr = Config.ProjectMgr;
                }
                else if (ppunk[i] is ProjectNode)
                    ProjectMgr = (ProjectNode)ppunk[i];
            }
            if (ProjectMgr != null)
                BindProperties();
            _IsDirty = false;
            if (Grid != null)
                Grid.Refresh();
        }

        public void SetPageSite(IPropertyPageSite pPageSite)
        {
            Site = pPageSite;
        }

        /// <summary>Shows the page's properties in a property grid inside the host's window.</summary>
        public void Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
        {
            Grid = new PropertyGrid { SelectedObject = this, ToolbarVisible = false };
            var Parent = Control.FromHandle(hWndParent);
            if (Parent != null)
            {
                Grid.Dock = DockStyle.Fill;
                Parent.Controls.Add(Grid);
            }
        }

        public void Deactivate()
        {
            if (Grid == null)
                return;
            if (Grid.Parent != null)
                Grid.Parent.Controls.Remove(Grid);
            Grid.Dispose();
            Grid = null;
        }

        public void GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            if (pPageInfo == null || pPageInfo.Length == 0)
                return;
            pPageInfo[0].cb = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(PROPPAGEINFO));
            pPageInfo[0].pszTitle = Name;
        }

        public virtual int IsPageDirty()
        {
            return IsDirty ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Apply()
        {
            return ApplyChanges();
        }

        public void Show(uint nCmdShow)
        {
            if (Grid != null)
                Grid.Visible = nCmdShow != 0;
        }

        public void Move(RECT[] pRect) { throw new NotSupportedException(); }
        public void Help(string pszHelpDir) { throw new NotSupportedException(); }
        public int TranslateAccelerator(MSG[] pMsg) { return VSConstants.S_FALSE; }

        #endregion
    }
}
