// Stand-in for Microsoft.VisualStudio.Shell.DialogPage: a Tools > Options page. Its public
// properties are the page's settings; the host shows them in a property grid.
using System.ComponentModel;

namespace Microsoft.VisualStudio.Shell
{
    [DesignerCategory("code")]
    public class DialogPage : Component
    {
        /// <summary>The object whose properties the page shows and stores: the page itself.</summary>
        [Browsable(false)]
        public virtual object AutomationObject
        {
            get { return this; }
        }
    }
}
