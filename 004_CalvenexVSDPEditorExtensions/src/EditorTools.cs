/*
 * Moves the editor caret to a parsed statement and centers that location in view. NavigateTo asks
 * GetNavigateToSpan for the span that best identifies the statement: the name for variables,
 * methods and named types, the renamed identifier for aliases, and the whole statement otherwise.
 * It returns without moving when the statement or the chosen span is null.
 */
using System;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Text.Editor;
using Calvenex.VSDP.Parser;
using PackageUtils;

namespace Calvenex.VSDP.EditorExtensions
{
    public static class EditorTools
    {
        public static void NavigateTo(ITextView View, IStatement Statement)
        {
            if (Statement == null)
                return;
            var Item = GetNavigateToSpan(Statement);
            if (Item == null)
                return;
            // The caret goes to the start of the span, and the whole span is then scrolled to the
            // middle of the view.
            View.Caret.MoveTo(new Microsoft.VisualStudio.Text.SnapshotPoint(View.TextSnapshot, Item.Start));
            View.ViewScroller.EnsureSpanVisible(Item.ToSnapshot(View.TextSnapshot), EnsureSpanVisibleOptions.AlwaysCenter);
        }

        public static ScopeSpan GetNavigateToSpan(IStatement Statement)
        {
            switch (Statement.StatementType)
            {
                case StatementType.Variable:
                    return (Statement as VariableDeclarationStatement).Name.Span;
                case StatementType.Type:
                    // An anonymous struct, union or enum has no name; its whole statement is used.
                    return (Statement as TypeDeclarationStatement).TypeName == null ? Statement.Span : (Statement as TypeDeclarationStatement).TypeName.Span;
                case StatementType.Method:
                    return (Statement as MethodDeclarationStatement).Name.Span;
                case StatementType.Alias:
                    return (Statement as AliasStatement).Renamed.Span;
                case StatementType.Expression:
                    // Expression statements have no target, so NavigateTo leaves the caret where
                    // it is.
                    return null;
                default:
                    return Statement.Span;
            }
        }
    }
}
