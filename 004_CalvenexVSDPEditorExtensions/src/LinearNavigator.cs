/*
 * Builds a navigation bar of two side-by-side combo boxes, types on the left and members on the
 * right, filled from the parsed module. PopulateControl rebuilds both lists, and each item is a
 * panel whose Tag holds its statement. Choosing an item moves the editor to that statement when
 * NavigationEnabled allows it. SelectStatement works the other way: for a given statement and
 * scope it selects the member entry for the statement or its nearest listed enclosing scope, and
 * the type entry for the type that owns the scope.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell;
using Calvenex.VSDP.Parser;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text;

namespace Calvenex.VSDP.EditorExtensions
{
  public class LinearNavigator : NavBarBase<StackPanel>
  {
    public LinearNavigator(Microsoft.VisualStudio.Text.Editor.IWpfTextView View)
      : base(View)
    {
      // The type list is added first, so it sits to the left of the member list once the panel is
      // made horizontal.
      this.TypeList=new ComboBox();
      this.MemberList=new ComboBox();
      this.Element.Children.Add(this.TypeList);
      this.Element.Children.Add(this.MemberList);
      this.TypeList.SelectionChanged+=this.SelectionChanged;
      this.MemberList.SelectionChanged+=this.SelectionChanged;
    }

    ComboBox TypeList;
    ComboBox MemberList;
    private void SelectionChanged(Object sender, SelectionChangedEventArgs e)
    {
      ComboBox Box=sender as ComboBox;
      if (!this.NavigationEnabled() || Box.SelectedItem == null) return;
      // The cast relies on every item being a StackPanel tagged with its IStatement; a null
      // selection, as left by clearing, is ignored above.
      IStatement Statement=(IStatement)((StackPanel)Box.SelectedItem).Tag;
      EditorTools.NavigateTo(View, Statement);
    }

    protected override void PopulateControl()
    {
      // Starts from the rendered width but takes the width of the first DTE window whose Kind is
      // "Document"; each list then gets half of it.
      double Width=Element.RenderSize.Width;
      EnvDTE.DTE DTE=(EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE));
      foreach (EnvDTE.Window Win in DTE.Windows)
      {
        if (Win.Kind == "Document")
        {
          Width=Win.Width;
          break;
        }
      }
      this.Element.Orientation=Orientation.Horizontal;
      this.Element.Width=Width;
      var MemberElements=new List<StackPanel>();
      var TypeElements=new List<StackPanel>();
      this.MemberList.Items.Clear();
      this.MemberList.Width=Width/2;
      // Member candidates are methods, variables and any statement carrying the Template modifier.
      foreach (var Statement in ((Scope)this.Parser.Module).GetStatements(c => c.StatementType==StatementType.Method || c.StatementType==StatementType.Variable || c.Modifiers.ContainsFlag(Modifier.Template), true))
      {
        var DScope=Statement.Scope.GetDeclarationScope();
        // A statement is kept when it is its own declaration scope's statement or when that
        // scope's statement is not a template, so a template is listed but members declared inside
        // it are not.
        if (DScope.ScopeStatement==Statement || !DScope.ScopeStatement.Modifiers.ContainsFlag(Modifier.Template))
        {
          var Panel=GetPanel(Statement, MemberList.FontSize);
          MemberElements.Add(Panel);
        }

      }
      TypeList.Items.Clear();
      TypeList.Width=Width/2;
      // Takes every scope at any depth whose statement is a type declaration.
      foreach (var Child in ((Scope)this.Parser.Module).GetScopes(c => c.ScopeStatement.StatementType==StatementType.Type, ChildSearchStyle.All))
      {
        var Panel=GetPanel(Child.ScopeStatement, TypeList.FontSize);
        TypeElements.Add(Panel);
      }
     
      // Both lists are sorted before the boxes are filled, so the boxes only ever receive items in
      // sorted order.
      MemberElements.Sort(Sorter);
      TypeElements.Sort(Sorter);
      MemberElements.ForEach(c => MemberList.Items.Add(c));
      TypeElements.ForEach(c => TypeList.Items.Add(c));
    }

    protected override void SelectStatement(IStatement Statement, IScope Scope)
    {

      // With no statement given, a declaration scope stands in for its own statement; otherwise
      // the member selection is simply cleared.
      if (Statement == null)
      {
        if (Scope != null && Scope.IsDeclarationScope())
          Statement=Scope.ScopeStatement;
        else
          MemberList.SelectedItem=null;
      }
      if (Statement != null)
      {
        // Tries an exact entry first, then walks up parent scopes until one scope's statement is
        // listed: an unlisted statement inside a method selects that method's entry.
        MemberList.SelectedItem=null;
        foreach (StackPanel Panel in MemberList.Items)
          if (Panel.Tag==Statement) { MemberList.SelectedItem=Panel; break; }
        var Scopep=Statement.Scope;
        while (MemberList.SelectedItem == null && Scopep != null)
        {
          foreach (StackPanel Panel in MemberList.Items)
            if (Panel.Tag==Scopep.ScopeStatement) { MemberList.SelectedItem=Panel; break; }
          Scopep=Scopep.Parent;
        }
      }
      if (Scope == null)
      {
        TypeList.SelectedItem=null;
        return;
      }
      // The type entry is cleared first and stays empty when the scope has no owning type or that
      // type is not in the list.
      TypeList.SelectedItem=null;
      TypeDeclarationStatement Type=Scope.GetTypeOwning();
      if (Type == null)
      {
        TypeList.SelectedItem=null;
        return;
      }
      foreach (StackPanel Panel in TypeList.Items)
      {
        IStatement pStatement=(IStatement)Panel.Tag;
        if (pStatement==Type)
        {
          TypeList.SelectedItem=Panel;
          break;
        }
      }
    }
  }


}
