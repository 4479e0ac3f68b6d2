/*
 * Keeps a parsed module in step with an editor text buffer and reports its statements and scopes
 * as tags. Each buffer change is copied into the module's text one character at a time, and a
 * reparse is queued on the thread pool when the module was up to date before the change. The
 * worker waits until edits pause for 500 ms, or skips the wait once a ';', '{' or '}' is typed or
 * removed or WaitForReparse is called. It then reparses under SyncLock and raises ScopeReparsed.
 * The editor thread and the worker share IsUpToDate, ForceUpdate and LastUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text;
using System.IO;
using System.Threading;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
    public class Parser
    {
        /// <summary>
        /// Backing delegate for ScopeReparsed, replaced with compare-exchange loops so subscribers
        /// can be added or removed from any thread without a lock.
        /// </summary>
        private Action<IScope> ScopeReparsedHandler;
        public event Action<IScope> ScopeReparsed
        {
            add
            {
                // If another thread swaps the delegate between the read and the exchange, the loop
                // retries with the newer value, so no concurrent subscription is lost.
                var Current = ScopeReparsedHandler;
                Action<IScope> Expected;
                do
                {
                    Expected = Current;
                    var Updated = (Action<IScope>)Delegate.Combine(Expected, value);
                    Current = Interlocked.CompareExchange(ref ScopeReparsedHandler, Updated, Expected);
                } while (Current != Expected);
            }
            remove
            {
                var Current = ScopeReparsedHandler;
                Action<IScope> Expected;
                do
                {
                    Expected = Current;
                    var Updated = (Action<IScope>)Delegate.Remove(Expected, value);
                    Current = Interlocked.CompareExchange(ref ScopeReparsedHandler, Updated, Expected);
                } while (Current != Expected);
            }
        }
        private ITextBuffer Buffer;
        private Module Scope;
        public Module Module
        {
            get
            {
                return Scope;
            }
        }
        /// <summary>
        /// False from the first applied change until the worker finishes; while false, new changes
        /// queue no further worker.
        /// </summary>
        private bool IsUpToDate = true;
        /// <summary>
        /// Set by WaitForReparse or by adding or removing a reparse character; it ends the worker's
        /// idle wait early and is cleared when the worker finishes.
        /// </summary>
        private bool ForceUpdate = false;
        /// <summary>
        /// Refreshed on every applied change, so each keystroke restarts the 500 ms idle wait.
        /// </summary>
        private DateTime LastUpdate = DateTime.Now;
        private object SyncLock = new object();

        /// <summary>
        /// For each requested span, scope tags are added before statement tags; a span outside the
        /// module's span adds nothing.
        /// </summary>
        public IEnumerable<ITagSpan<ParsedTokenTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            var list = new List<ITagSpan<ParsedTokenTag>>();
            foreach (var span in spans)
            {
                GetScopesInSpan(span, list);
                GetStatementsInSpan(span, list);
            }

            return list;
        }

        internal Parser(ITextBuffer Buffer)
        {
            this.Buffer = Buffer;
            // The document path is made absolute and lower-cased before it is passed to
            // FileScopeManager to get the module.
            var File = Path.GetFullPath(((ITextDocument)Buffer.Properties[typeof(ITextDocument)]).FilePath).ToLower();
            this.Scope = FileScopeManager.GetScope(File, ParseStyle.Identifiers);
            this.Buffer.Changed += Buffer_Changed;
        }

        /// <summary>
        /// Blocks the caller, polling every 10 ms, until the worker marks the module up to date. If
        /// nothing is pending it returns at once, but ForceUpdate stays set, so the next queued
        /// reparse runs without its wait.
        /// </summary>
        public void WaitForReparse()
        {
            ForceUpdate = true;
            while (!IsUpToDate)
                Thread.CurrentThread.Join(10);
        }

        private void Buffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            lock (SyncLock)
            {
                // Events for anything but the current snapshot are ignored, so the copied text
                // follows only the latest buffer state.
                if (e.After != Buffer.CurrentSnapshot)
                    return;
                var wasUpdated = IsUpToDate;
                // Running sum of earlier deltas, used to move each change's old start into text
                // the previous changes already edited. For example, with 3 characters inserted at
                // old offset 10, a change at old offset 20 is removed at 23.
                var delta = 0;

                foreach (var change in e.Changes)
                {
                    OnChange(change, ref wasUpdated, delta);
                    delta += change.Delta;
                }
            }
        }

        private void OnChange(ITextChange Change, ref bool WasUpToDate, int Delta)
        {
            lock (SyncLock)
            {
                var oldText = Change.OldText;
                var newText = Change.NewText;
                // Identical old and new text needs no copy and no reparse.
                if (oldText == newText)
                    return;
                // The old text is removed before the new text is inserted at NewPosition, which is
                // already in post-edit coordinates.
                var pointForRemove = Change.OldSpan.Start + Delta;
                TextRemoved(oldText, pointForRemove);
                TextAdded(newText, Change.NewPosition);
                IsUpToDate = false;
                LastUpdate = DateTime.Now;
                if (WasUpToDate)
                {
                    ThreadPool.QueueUserWorkItem(ReparseScopeWhenReady);
                    WasUpToDate = true;
                }
            }
        }

        private void ReparseScopeWhenReady(object Parameters)
        {
            // Example: changes at 0 ms and 300 ms delay the reparse to about 800 ms, unless
            // ForceUpdate is set first.
            while (!ForceUpdate && (DateTime.Now - LastUpdate).TotalMilliseconds < 500)
                Thread.Sleep(10);
            // The finally resets both flags even if the reparse or a subscriber throws, so
            // WaitForReparse can return and later changes can queue a worker again.
            try
            {
                lock (SyncLock)
                {
                    FileScopeManager.ReparseScope(Module, ParseStyle.Identifiers);
                    // Subscribers run while SyncLock is held, so buffer changes wait until they
                    // return.
                    if (ScopeReparsedHandler != null)
                        ScopeReparsedHandler(Scope);
                }
            }
            finally
            {
                IsUpToDate = true;
                ForceUpdate = false;
            }
        }

        private void GetStatementsInSpan(SnapshotSpan Span, IList<ITagSpan<ParsedTokenTag>> AppendTo)
        {
            if (!Scope.Span.Contains(Span))
                return;
            foreach (var item in Scope.GetStatements(new Func<IStatement, bool>((c) => c.Span.Intersects(Span)), true))
            {
                AppendTo.Add(new TagSpan<ParsedTokenTag>(item.Span.ToSnapshot(Span.Snapshot), new ParsedTokenTag(item, null, true)));
            }
        }

        private void GetScopesInSpan(SnapshotSpan span, IList<ITagSpan<ParsedTokenTag>> AppendTo)
        {
            if (!Scope.Span.Contains(span))
                return;
            foreach (var item in Scope.GetScopes(new Func<IScope, bool>((c) => c.Span.Intersects(span)), ChildSearchStyle.All))
            {
                AppendTo.Add(new TagSpan<ParsedTokenTag>(item.Span.ToSnapshot(span.Snapshot), new ParsedTokenTag(item.ScopeStatement, item, false)));
            }
        }

        /// <summary>
        /// Inserts the characters at consecutive positions starting at Point and forces a reparse
        /// if any of them is a ';', '{' or '}'.
        /// </summary>
        private void TextAdded(string Text, int Point)
        {
            var oneChangedText = false;
            for (int i = 0; i < Text.Length; i++)
            {
                var character = Text[i];
                if (IsReparseChar(character))
                    oneChangedText = true;
                Scope.Span.GetFullText().Insert(Point + i, character);
            }

            if (oneChangedText)
                ForceUpdate = true;
        }

        private void TextRemoved(string Text, int Point)
        {
            var oneChangedText = false;
            // Deletes from the last character back to the first, so each remaining position is
            // still valid; each character is read before its removal to check it for reparse
            // characters.
            for (int i = Text.Length - 1; i >= 0; i--)
            {
                var character = Scope.Span.GetFullText()[Point + i];
                if (IsReparseChar(character))
                    oneChangedText = true;
                Scope.Span.GetFullText().Remove(Point + i);
            }

            if (oneChangedText)
                ForceUpdate = true;
        }

        private bool IsReparseChar(char c)
        {
            switch (c)
            {
                case ';':
                case '{':
                case '}':
                    return true;
                default:
                    return false;
            }
        }
    }
}
