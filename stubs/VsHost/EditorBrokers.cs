// Stands in for the editor's IntelliSense brokers (completion, signature help, quick info) and their
// sessions, without their WPF presenters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace VsHost
{
    /// <summary>
    /// The sessions a broker has open, by view, and the fitting providers of its sources.
    /// </summary>
    public abstract class EditorBroker<TProvider, TSession> where TSession : EditorIntellisenseSession
    {
        /// <summary>
        /// Each broker builds a session and keeps it in its list until the session raises
        /// Dismissed; Trigger then starts it, and Calculate asks for a source from every provider
        /// whose ContentTypes metadata the buffer's content type is of. A session that gets nothing
        /// dismisses itself, so Trigger returns null. Nothing is ever shown: sessions only hold
        /// their content, and they end through Dismiss, Collapse, Commit or the caret and mouse
        /// handlers.
        /// </summary>
        private readonly IEnumerable<Lazy<TProvider, IDictionary<string, object>>> Providers;
        private readonly List<TSession> Sessions = new List<TSession>();

        protected EditorBroker(IEnumerable<Lazy<TProvider, IDictionary<string, object>>> Providers)
        {
            this.Providers = Providers;
        }

        /// <summary>
        /// The providers whose content types the buffer's content type is of.
        /// </summary>
        internal IEnumerable<TProvider> ProvidersFor(ITextBuffer Buffer)
        {
            return Providers.Where(p => EditorHost.MetadataStrings(p.Metadata, "ContentTypes").Any(Buffer.ContentType.IsOfType)).Select(p => p.Value);
        }

        protected TSession Add(TSession Session)
        {
            Sessions.Add(Session);
            Session.Dismissed += (s, e) => Sessions.Remove(Session);
            return Session;
        }

        /// <summary>
        /// Starts a new session; returns it, or null when it dismissed itself for want of content.
        /// </summary>
        protected TSession Trigger(TSession Session)
        {
            Session.Start();
            return Session.IsDismissed ? null : Session;
        }

        protected static ITrackingPoint CaretPoint(ITextView textView)
        {
            return textView.TextSnapshot.CreateTrackingPoint(textView.Caret.Position.BufferPosition.Position, PointTrackingMode.Positive);
        }

        public ReadOnlyCollection<TSession> GetSessionsOf(ITextView textView)
        {
            return Sessions.Where(s => s.TextView == textView).ToList().AsReadOnly();
        }

        public void DismissAllSessions(ITextView textView)
        {
            foreach (var Session in GetSessionsOf(textView))
                Session.Dismiss();
        }
    }

    /// <summary>
    /// What every session does: its view and trigger point, start, dismissal and properties.
    /// </summary>
    public abstract class EditorIntellisenseSession : IIntellisenseSession
    {
        private readonly ITrackingPoint TriggerPoint;

        protected EditorIntellisenseSession(ITextView textView, ITrackingPoint TriggerPoint)
        {
            TextView = textView;
            this.TriggerPoint = TriggerPoint;
            Properties = new PropertyCollection();
        }

        public ITextView TextView { get; private set; }
        public PropertyCollection Properties { get; private set; }
        public bool IsDismissed { get; private set; }
        public bool IsStarted { get; private set; }

        // No presenter: they are WPF.
        public IIntellisensePresenter Presenter { get { return null; } }

        /// <summary>
        /// PresenterChanged is never raised here, since no presenter is ever made; in the editor it
        /// fires when a session's presenter changes.
        /// </summary>
        public event EventHandler PresenterChanged;
        public event EventHandler Dismissed;
        public event EventHandler Recalculated;

        /// <summary>
        /// The trigger point's buffer is the only one the session knows (the stand-in has no projections).
        /// </summary>
        public ITrackingPoint GetTriggerPoint(ITextBuffer textBuffer)
        {
            return textBuffer == TriggerPoint.TextBuffer ? TriggerPoint : null;
        }

        public SnapshotPoint? GetTriggerPoint(ITextSnapshot textSnapshot)
        {
            return textSnapshot.TextBuffer == TriggerPoint.TextBuffer ? TriggerPoint.GetPoint(textSnapshot) : (SnapshotPoint?)null;
        }

        public void Start()
        {
            if (IsStarted)
                throw new InvalidOperationException("The session is already started.");
            IsStarted = true;
            Recalculate();
        }

        /// <summary>
        /// Asks the sources again; a session left with nothing to show is dismissed.
        /// </summary>
        public void Recalculate()
        {
            if (IsDismissed)
                throw new InvalidOperationException("The session is dismissed.");
            if (!Calculate())
            {
                Dismiss();
                return;
            }
            if (Recalculated != null)
                Recalculated(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fills the session from its sources; false when they gave nothing.
        /// </summary>
        protected abstract bool Calculate();

        public void Dismiss()
        {
            if (IsDismissed)
                return;
            IsDismissed = true;
            Stop();
            if (Dismissed != null)
                Dismissed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops following the view when dismissed.
        /// </summary>
        protected virtual void Stop()
        {
        }

        public virtual bool Match()
        {
            return false;
        }

        // The stand-in's sessions have no collapsed state: they are dismissed.
        public void Collapse()
        {
            Dismiss();
        }

        protected static bool Contains(ITrackingSpan Span, SnapshotPoint Point)
        {
            var At = Span.GetSpan(Point.Snapshot);
            return Point >= At.Start && Point <= At.End;
        }
    }

    [Export(typeof(IQuickInfoBroker))]
    public class EditorQuickInfoBroker : EditorBroker<IQuickInfoSourceProvider, EditorQuickInfoSession>, IQuickInfoBroker
    {
        [ImportingConstructor]
        public EditorQuickInfoBroker([ImportMany] IEnumerable<Lazy<IQuickInfoSourceProvider, IDictionary<string, object>>> Providers)
            : base(Providers)
        {
        }

        public IQuickInfoSession CreateQuickInfoSession(ITextView textView, ITrackingPoint triggerPoint, bool trackMouse)
        {
            return Add(new EditorQuickInfoSession(this, textView, triggerPoint, trackMouse));
        }

        public IQuickInfoSession TriggerQuickInfo(ITextView textView, ITrackingPoint triggerPoint, bool trackMouse)
        {
            return Trigger((EditorQuickInfoSession)CreateQuickInfoSession(textView, triggerPoint, trackMouse));
        }

        public IQuickInfoSession TriggerQuickInfo(ITextView textView)
        {
            return TriggerQuickInfo(textView, CaretPoint(textView), false);
        }

        public bool IsQuickInfoActive(ITextView textView)
        {
            return GetSessionsOf(textView).Count > 0;
        }

        public ReadOnlyCollection<IQuickInfoSession> GetSessions(ITextView textView)
        {
            return GetSessionsOf(textView).Cast<IQuickInfoSession>().ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Quick info: the content every source adds, applicable to the first span a source gives.
    /// When it tracks the mouse, a mouse move off that span (EditorTextView.HoverAt) dismisses it.
    /// </summary>
    public class EditorQuickInfoSession : EditorIntellisenseSession, IQuickInfoSession
    {
        private readonly EditorQuickInfoBroker Broker;

        public EditorQuickInfoSession(EditorQuickInfoBroker Broker, ITextView textView, ITrackingPoint triggerPoint, bool trackMouse)
            : base(textView, triggerPoint)
        {
            this.Broker = Broker;
            TrackMouse = trackMouse;
            QuickInfoContent = new BulkObservableCollection<object>();
            // Mouse tracking works only on this host's EditorTextView, through its MouseMoved
            // event; on any other view TrackMouse still reads true, but no mouse move ever
            // dismisses the session, whereas the editor follows the mouse on any WPF view.
            if (trackMouse && textView is EditorTextView)
                ((EditorTextView)textView).MouseMoved += View_MouseMoved;
        }

        public BulkObservableCollection<object> QuickInfoContent { get; private set; }
        public ITrackingSpan ApplicableToSpan { get; private set; }
        public bool TrackMouse { get; private set; }

        public event EventHandler ApplicableToSpanChanged;

        protected override bool Calculate()
        {
            QuickInfoContent.Clear();
            ITrackingSpan Applicable = null;
            var Buffer = TextView.TextBuffer;
            foreach (var Provider in Broker.ProvidersFor(Buffer))
            {
                var Source = Provider.TryCreateQuickInfoSource(Buffer);
                if (Source == null)
                    continue;
                ITrackingSpan Span;
                Source.AugmentQuickInfoSession(this, QuickInfoContent, out Span);
                if (Applicable == null)
                    Applicable = Span;
            }
            if (Applicable != ApplicableToSpan)
            {
                ApplicableToSpan = Applicable;
                if (ApplicableToSpanChanged != null)
                    ApplicableToSpanChanged(this, EventArgs.Empty);
            }
            return QuickInfoContent.Count > 0;
        }

        private void View_MouseMoved(object sender, SnapshotPoint Point)
        {
            if (ApplicableToSpan == null || !Contains(ApplicableToSpan, Point))
                Dismiss();
        }

        protected override void Stop()
        {
            if (TrackMouse && TextView is EditorTextView)
                ((EditorTextView)TextView).MouseMoved -= View_MouseMoved;
        }
    }

    [Export(typeof(ISignatureHelpBroker))]
    public class EditorSignatureHelpBroker : EditorBroker<ISignatureHelpSourceProvider, EditorSignatureHelpSession>, ISignatureHelpBroker
    {
        [ImportingConstructor]
        public EditorSignatureHelpBroker([ImportMany] IEnumerable<Lazy<ISignatureHelpSourceProvider, IDictionary<string, object>>> Providers)
            : base(Providers)
        {
        }

        public ISignatureHelpSession CreateSignatureHelpSession(ITextView textView, ITrackingPoint triggerPoint, bool trackCaret)
        {
            return Add(new EditorSignatureHelpSession(this, textView, triggerPoint, trackCaret));
        }

        public ISignatureHelpSession TriggerSignatureHelp(ITextView textView, ITrackingPoint triggerPoint, bool trackCaret)
        {
            return Trigger((EditorSignatureHelpSession)CreateSignatureHelpSession(textView, triggerPoint, trackCaret));
        }

        public ISignatureHelpSession TriggerSignatureHelp(ITextView textView)
        {
            return TriggerSignatureHelp(textView, CaretPoint(textView), true);
        }

        public bool IsSignatureHelpActive(ITextView textView)
        {
            return GetSessionsOf(textView).Count > 0;
        }

        public ReadOnlyCollection<ISignatureHelpSession> GetSessions(ITextView textView)
        {
            return GetSessionsOf(textView).Cast<ISignatureHelpSession>().ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Signature help: the signatures every source adds; the selected one is the first best match
    /// a source gives, else the first. When it tracks the caret, a caret outside every signature's
    /// span dismisses it.
    /// </summary>
    public class EditorSignatureHelpSession : EditorIntellisenseSession, ISignatureHelpSession
    {
        private readonly EditorSignatureHelpBroker Broker;
        private readonly ObservableCollection<ISignature> Items = new ObservableCollection<ISignature>();
        private readonly bool TrackCaret;
        private ISignature Selected;

        public EditorSignatureHelpSession(EditorSignatureHelpBroker Broker, ITextView textView, ITrackingPoint triggerPoint, bool trackCaret)
            : base(textView, triggerPoint)
        {
            this.Broker = Broker;
            TrackCaret = trackCaret;
            Signatures = new ReadOnlyObservableCollection<ISignature>(Items);
            if (TrackCaret)
                textView.Caret.PositionChanged += Caret_PositionChanged;
        }

        public ReadOnlyObservableCollection<ISignature> Signatures { get; private set; }

        public ISignature SelectedSignature
        {
            get { return Selected; }
            set
            {
                if (Selected == value)
                    return;
                var Previous = Selected;
                Selected = value;
                if (SelectedSignatureChanged != null)
                    SelectedSignatureChanged(this, new SelectedSignatureChangedEventArgs(Previous, value));
            }
        }

        public event EventHandler<SelectedSignatureChangedEventArgs> SelectedSignatureChanged;

        private IEnumerable<ISignatureHelpSource> Sources()
        {
            return Broker.ProvidersFor(TextView.TextBuffer).Select(p => p.TryCreateSignatureHelpSource(TextView.TextBuffer)).Where(s => s != null).ToList();
        }

        protected override bool Calculate()
        {
            Items.Clear();
            var Sources = this.Sources();
            var Found = new List<ISignature>();
            foreach (var Source in Sources)
                Source.AugmentSignatureHelpSession(this, Found);
            foreach (var Signature in Found)
                Items.Add(Signature);
            if (Items.Count == 0)
                return false;
            Match();
            return true;
        }

        public override bool Match()
        {
            var Best = Sources().Select(s => s.GetBestMatch(this)).FirstOrDefault(s => s != null);
            SelectedSignature = Best ?? (Items.Count > 0 ? Items[0] : null);
            return Best != null;
        }

        private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            if (!Items.Any(s => s.ApplicableToSpan != null && Contains(s.ApplicableToSpan, e.NewPosition.BufferPosition)))
                Dismiss();
        }

        protected override void Stop()
        {
            if (TrackCaret)
                TextView.Caret.PositionChanged -= Caret_PositionChanged;
        }
    }

    [Export(typeof(ICompletionBroker))]
    public class EditorCompletionBroker : EditorBroker<ICompletionSourceProvider, EditorCompletionSession>, ICompletionBroker
    {
        [ImportingConstructor]
        public EditorCompletionBroker([ImportMany] IEnumerable<Lazy<ICompletionSourceProvider, IDictionary<string, object>>> Providers)
            : base(Providers)
        {
        }

        public ICompletionSession CreateCompletionSession(ITextView textView, ITrackingPoint triggerPoint, bool trackCaret)
        {
            return Add(new EditorCompletionSession(this, textView, triggerPoint, trackCaret));
        }

        public ICompletionSession TriggerCompletion(ITextView textView, ITrackingPoint triggerPoint, bool trackCaret)
        {
            return Trigger((EditorCompletionSession)CreateCompletionSession(textView, triggerPoint, trackCaret));
        }

        public ICompletionSession TriggerCompletion(ITextView textView)
        {
            return TriggerCompletion(textView, CaretPoint(textView), true);
        }

        public bool IsCompletionActive(ITextView textView)
        {
            return GetSessionsOf(textView).Count > 0;
        }

        public ReadOnlyCollection<ICompletionSession> GetSessions(ITextView textView)
        {
            return GetSessionsOf(textView).Cast<ICompletionSession>().ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Completion: the completion sets every source adds, the first selected. Filter narrows the
    /// sets to what the applicable text matches, Commit puts the selected completion's insertion
    /// text in place of its span. When it tracks the caret, a caret outside the selected set's span
    /// dismisses it.
    /// </summary>
    public class EditorCompletionSession : EditorIntellisenseSession, ICompletionSession
    {
        private readonly EditorCompletionBroker Broker;
        private readonly ObservableCollection<CompletionSet> Sets = new ObservableCollection<CompletionSet>();
        private readonly bool TrackCaret;
        private CompletionSet Selected;

        public EditorCompletionSession(EditorCompletionBroker Broker, ITextView textView, ITrackingPoint triggerPoint, bool trackCaret)
            : base(textView, triggerPoint)
        {
            this.Broker = Broker;
            TrackCaret = trackCaret;
            CompletionSets = new ReadOnlyObservableCollection<CompletionSet>(Sets);
            if (TrackCaret)
                textView.Caret.PositionChanged += Caret_PositionChanged;
        }

        public ReadOnlyObservableCollection<CompletionSet> CompletionSets { get; private set; }

        public CompletionSet SelectedCompletionSet
        {
            get { return Selected; }
            set
            {
                if (Selected == value)
                    return;
                var Previous = Selected;
                Selected = value;
                if (SelectedCompletionSetChanged != null)
                    SelectedCompletionSetChanged(this, new ValueChangedEventArgs<CompletionSet>(Previous, value));
            }
        }

        public event EventHandler<ValueChangedEventArgs<CompletionSet>> SelectedCompletionSetChanged;
        public event EventHandler Committed;

        protected override bool Calculate()
        {
            Sets.Clear();
            var Buffer = TextView.TextBuffer;
            var Found = new List<CompletionSet>();
            foreach (var Provider in Broker.ProvidersFor(Buffer))
            {
                var Source = Provider.TryCreateCompletionSource(Buffer);
                if (Source != null)
                    Source.AugmentCompletionSession(this, Found);
            }
            foreach (var Set in Found)
                Sets.Add(Set);
            SelectedCompletionSet = Sets.FirstOrDefault();
            return Sets.Count > 0;
        }

        public void Filter()
        {
            foreach (var Set in Sets)
                Set.Filter();
            Match();
        }

        public override bool Match()
        {
            if (Selected == null)
                return false;
            Selected.SelectBestMatch();
            return Selected.SelectionStatus.IsSelected;
        }

        public void Commit()
        {
            var Completion = Selected == null ? null : Selected.SelectionStatus.Completion;
            if (Completion != null && Selected.SelectionStatus.IsSelected)
            {
                var Buffer = TextView.TextBuffer;
                Buffer.Replace(Selected.ApplicableTo.GetSpan(Buffer.CurrentSnapshot), Completion.InsertionText);
                if (Committed != null)
                    Committed(this, EventArgs.Empty);
            }
            Dismiss();
        }

        private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            if (Selected != null && Selected.ApplicableTo != null && !Contains(Selected.ApplicableTo, e.NewPosition.BufferPosition))
                Dismiss();
        }

        protected override void Stop()
        {
            if (TrackCaret)
                TextView.Caret.PositionChanged -= Caret_PositionChanged;
        }
    }
}
