// Stand-in for Microsoft.VisualStudio.Shell.OleMenuCommandService: the menu command service the
// host hands a package as IMenuCommandService. It keeps the package's commands (the framework's
// MenuCommandService does that work) and runs one when the host invokes it by its CommandID.
using System;
using System.ComponentModel.Design;

namespace Microsoft.VisualStudio.Shell
{
    public class OleMenuCommandService : MenuCommandService
    {
        public OleMenuCommandService(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }
    }
}
