/*
 * Handles the Go To Definition command for a text view. The qualified name under the caret is
 * resolved against the module's scope at that point, and the file holding the result is opened
 * with the caret placed at the definition. A module result navigates to its top-level scope
 * statement span; a statement result navigates, within its root module, to the span that
 * EditorTools picks.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text.Editor;
using Calvenex.VSDP.Parser;
using PackageUtils;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VSDP.Common;

namespace Calvenex.VSDP.EditorExtensions
{
	public class GoToDefinitionFilter : VSDPCommandTarget
	{
		ITextView View;
		Module Module;
		SVsServiceProvider Services;

		private GoToDefinitionFilter(IWpfTextView View, SVsServiceProvider Services)
		{
			this.View = View;
			this.Services = Services;
			this.Module = FileScopeManager.GetScope(View.TextBuffer.GetFilePath(), ParseStyle.Full);
		}

		protected override FilterTarget AllowedTargets
		{
			get { return FilterTarget.FileTextView; }
		}

		protected override int HandleCommand(VSDPCommand Command, uint CommandOptions, IntPtr Input, IntPtr Output)
		{
			var CaretPos = View.Caret.Position.Point.GetPoint(x => !x.ContentType.IsOfType("projection"), global::Microsoft.VisualStudio.Text.PositionAffinity.Predecessor);

			// When there is no caret in a non-projection buffer, the method returns S_FALSE; a
			// name or result that cannot be resolved further below still returns S_OK.
			if (CaretPos == null)
				return VSConstants.S_FALSE;

			var Name = ParseHelper.GetQualifiedName(Module, CaretPos.Value.Position, false);

			if (Name == null)
				return VSConstants.S_OK;

			var Result = Evaluator.EvaluateQualifiedName(Name, Module.GetScopeAtPoint(CaretPos.Value.Position));

			ScopeSpan Span;
			Module TargetFile;

			// Any other result, including null, leaves TargetFile null, and nothing is opened.
			if (Result is Module)
			{
				TargetFile = (Module)Result;
				Span = TargetFile.ScopeStatement.Span;
			}
			else if (Result is IStatement)
			{
				TargetFile = ((IStatement)Result).Scope.Root;
				Span = EditorTools.GetNavigateToSpan((IStatement)Result);
			}
			else
			{
				Span = null;
				TargetFile = null;
			}

			if (Result != null && TargetFile != null)
			{
				uint ItemID;
				IVsWindowFrame Frame;
				IVsTextView VsTextView;
				IVsUIHierarchy HierarchyContainer;

				// OpenDocument returns the view of the opened file. Span's offsets are converted
				// to line and column in that view, the span is scrolled into view, and the caret
				// is set to its start.
				VsShellUtilities.OpenDocument(Services, TargetFile.FilePath, Guid.Empty, out HierarchyContainer, out ItemID, out Frame, out VsTextView);
				var highlightSpan = new TextSpan();
				VsTextView.GetLineAndColumn(Span.Start, out highlightSpan.iStartLine, out highlightSpan.iStartIndex);
				VsTextView.GetLineAndColumn(Span.End, out highlightSpan.iEndLine, out highlightSpan.iEndIndex);

				VsTextView.EnsureSpanVisible(highlightSpan);
				VsTextView.SetCaretPos(highlightSpan.iStartLine, highlightSpan.iStartIndex);
			}

			return VSConstants.S_OK;
		}

		protected override VSDPCommand[] AcceptedCommands()
		{
			return new[] { new VSDPCommand(VSConstants.VSStd97CmdID.GotoDefn) };
		}
	}
}
