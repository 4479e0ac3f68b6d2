/*
 * Shows the parsed module as a tree in the navigation margin and keeps the tree's selection tied
 * to the caret. PopulateControl builds a single root item through GetItem, which recurses through
 * child scopes. When the base class calls SelectStatement, FocusOnActive finds the declaration at
 * the caret and TrySelect expands and selects its item. When the user picks an item, the editor
 * navigates to its statement, unless the base class is making the selection itself.
 */
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Controls;
using System.Windows;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
    /// <summary>
    /// Serves as the control for the tree-like navigation bar.
    /// </summary>
    public class TreeNavigator : NavBarBase<TreeView>
    {
        public TreeNavigator(IWpfTextView View)
            : base(View)
        {
            Element.SelectedItemChanged += Element_SelectedItemChanged;
            
            
        }

        void FocusOnActive()
        {
            // Nothing is selectable until the tree has been populated.
            if (Element.Items.Count == 0) return;

            int Position = View.Caret.Position.BufferPosition.Position;
            IStatement Statement = Parser.Module.GetStatementAtPoint(Position);

            if (Statement == null)
            {
                IScope Scp = Parser.Module.GetScopeAtPoint(Position);
                if (Scp == null) return;
                Statement = Scp.ScopeStatement;
            }

            // Each StatementType value indexes a bit of the flags, so a type of value 2 is kept
            // only if bit 4 is set; anything other than a type, method or variable declaration is
            // replaced by the statement owning the scope at the caret.
            Statement = ((int)(StatementTypeFlags.TypeDeclaration |
                         StatementTypeFlags.MethodDeclaration |
                         StatementTypeFlags.VariableDeclaration) & (1 << (int)Statement.StatementType)) != 0
                         ? Statement
                         : Parser.Module.GetScopeAtPoint(Position).ScopeStatement;

            // The fallback scope statement can be null or of type Empty, for example at module
            // level, and there is nothing to select then.
            if (Statement == null || Statement.StatementType == StatementType.Empty) return;

            //find TreeViewItem

            TrySelect((TreeViewItem)Element.Items[0], Statement);
        }

        /// <summary>
        /// Depth-first search that matches tags by reference; the item passed in is not compared
        /// itself, only what lies below it.
        /// </summary>
        bool TrySelect(TreeViewItem Item, IStatement Target)
        {
            foreach (FrameworkElement f in Item.Items)
            {
                if (f.Tag == Target)
                {
                    // A matched panel is not a TreeViewItem, so its containing item is used
                    // instead.
                    var TreeItem = (TreeViewItem)(f is TreeViewItem ? f : f.Parent);
                    var p = TreeItem;
                    // Every ancestor item is expanded so that the selected item becomes visible;
                    // the walk ends at the TreeView, which is not a TreeViewItem.
                    while (p != null)
                    {
                        if (p == null) break;
                        p.IsExpanded = true;
                        p = p.Parent as TreeViewItem;
                    }
                    // A statement panel's item is the containing one, so the panel highlights its
                    // declaring scope; a scope's own item is selected itself.
                    TreeItem.IsSelected = true;
                    return true;
                }
                else if (f is TreeViewItem)
                {
                    if (TrySelect((TreeViewItem)f, Target))
                        return true;
                    else continue;
                };
            }
            return false;
        }

        void Element_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue is null when the selection is cleared, for example when the items are
            // rebuilt.
            if (e.NewValue == null) return;
            var Statement = (IStatement)((FrameworkElement)e.NewValue).Tag;
            // Selection changes made from the caret must not move the editor again, or caret and
            // tree would keep driving each other.
            if (NavigationEnabled())
            {
                EditorTools.NavigateTo(View, Statement);
            }
        }

        /// <summary>
        /// With no item given, a new item is created for the scope; a non-declaration child scope
        /// gets its parent's item, so its statements are merged into that item.
        /// </summary>
        TreeViewItem GetItem(IScope Scope, TreeViewItem Item = null)
        {
            if (Item == null)
            {
                Item = new TreeViewItem();
                Item.Tag = Scope.ScopeStatement;
                if (Scope is Module)
                {
                    Item.Header = Scope.GetName();
                }
                else
                {
                    Item.Header = GetPanel(Scope.ScopeStatement, Element.FontSize);
                }
            }
            lock (Scope.Root)
            {

                List<FrameworkElement> Added = new List<FrameworkElement>();

                foreach (var s in Scope.GetStatements())
                {
                    // Only methods, types and variables get an entry of their own.
                    if (s.StatementType == StatementType.Method ||
                        s.StatementType == StatementType.Type ||
                        s.StatementType == StatementType.Variable)
                    {

                        var Header = GetPanel(s, Element.FontSize);
                        Added.Add(Header);
                    }
                }

                foreach (var c in Scope.GetChildScopes())
                {
                    bool IsDeclaration = c.IsDeclarationScope();
                    // A merged child writes into Item during this loop, so its entries come before
                    // this scope's own sorted ones.
                    var ScopeItem = GetItem(c, IsDeclaration ? null : Item);
                    if (IsDeclaration)
                    {
                        Added.Add(ScopeItem);
                    }
                }

                // Names are compared without regard to case, and only within this scope's own
                // list.
                Added.Sort(Sorter);

                Added.ForEach(c => Item.Items.Add(c));
            }

            return Item;
        }

        protected override void PopulateControl()
        {
            var All = GetItem(Parser.Module);
            Element.Items.Add(All);
        }

        /// <summary>
        /// The tree selection is made by FocusOnActive, which finds the statement at the caret itself.
        /// </summary>
        protected override void SelectStatement(IStatement Statement, IScope Scope)
        {
            // The arguments are ignored, because FocusOnActive looks up the caret position again.
            FocusOnActive();
        }
    }
}
