/*
 * Marks parse errors in the view's buffer with error tags. It takes the buffer's shared parser,
 * and whenever that parser reports a reparsed scope it declares the whole snapshot changed.
 * GetTags then reads the parsing errors recorded for the module's file path and returns each one
 * that overlaps a requested span.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PackageUtils;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{   
	public class ErrorTagger : ITagger<ErrorTag>
	{
		public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
		private Parser Parser;
		private ITextView View;

		internal ErrorTagger(ITextView View)
		{
			this.View=View;
			this.Parser=ParseManager.GetParser(View.TextBuffer);
			// Any reparse, whatever the scope, refreshes the whole snapshot rather than just the
			// region that changed.
			this.Parser.ScopeReparsed+=(s)=>this.ReparseFull();
		}

		private void ReparseFull()
		{
			var Snapshot=this.View.TextSnapshot;
			if (TagsChanged!=null) 
				TagsChanged(this, new SnapshotSpanEventArgs(new SnapshotSpan(Snapshot,0,Snapshot.Length)));
		}

		public IEnumerable<ITagSpan<ErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
		{
      
			foreach (var Span in spans)
			{
				var Errors=ErrorHandler.GetErrors(ErrorType.Parsing, this.Parser.Module.FilePath);
        
				foreach (var Error in Errors)
				{
					// Errors without a span are skipped; the rest are kept only when their start
					// and length overlap the requested span, and are then mapped onto that span's
					// snapshot.
					if (Error.Span == null) continue;
					if (!Span.IntersectsWith(new Span(Error.Span.Start,Error.Span.Length))) continue;
					yield return new TagSpan<ErrorTag>(Error.Span.ToSnapshot(Span.Snapshot), new ErrorTag("syntax error", Error.Description));
				}

			}
		}
	}

}
