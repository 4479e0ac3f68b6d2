/*
 * Supplies the top navigation margin for document views with VSDP content, building a linear or
 * tree navigator from the NavigationStyle option, or no margin at all. The margin is stored as a
 * singleton property on the text view, so later requests for the same view return the margin
 * created first.
 */
using System;
using System.ComponentModel.Composition;

using VSDP.Common;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace Calvenex.VSDP.EditorExtensions
{
    //This manages the navigation margin
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("VSDPNavBar")]
    [Order(Before = "Wpf Line Number Margin")]
    [MarginContainer("Top")]
    [ContentType("VSDP")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    public class NavBarProvider : IWpfTextViewMarginProvider
    {
        /// <summary>
        /// The option is read again on each CreateMargin call, with Linear passed as its default.
        /// </summary>
        static VSDPOptions.OptionWrapper<NavigationStyle> NavStyle = VSDPOptions.CreateWrapper<NavigationStyle>("NavigationStyle", NavigationStyle.Linear);

        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            Func<IWpfTextViewMargin> create;
            switch (NavStyle.Value)
            {
                case NavigationStyle.None:
                    // None returns null, so no navigation margin is added to this view.
                    return null;
                case NavigationStyle.Linear:
                    create = () => new LinearNavigator(wpfTextViewHost.TextView);
                    break;
                case NavigationStyle.Tree:
                    create = () => new TreeNavigator(wpfTextViewHost.TextView);
                    break;
                default:
                    // Any style other than the three handled ones throws instead of returning a
                    // margin.
                    throw new System.NotSupportedException("Unknown NavigationStyle: " + NavStyle.Value + ".");
            }
            // The factory runs only when the view holds no stored margin yet, so a style changed
            // later does not replace an existing view's margin.
            return wpfTextViewHost.TextView.Properties.GetOrCreateSingletonProperty<IWpfTextViewMargin>(create);
        }
    }
}
