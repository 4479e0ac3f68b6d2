// Stands in for Visual Studio's editor text view over a buffer (without its WPF surface): the view
// follows the buffer's snapshots and raises LayoutChanged after each edit, and its caret moves on
// MoveTo and with edits, raising PositionChanged. The host moves the mouse over a position with
// HoverAt, which raises MouseHover there; the buffer graph holds the view's one buffer. Only the
// members the project calls do work.
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;

namespace VsHost
{
    /// <summary>
    /// IsClosed stays false and Close throws in this stub, unlike Visual Studio's view, which
    /// closes on Close, raises Closed and then reports IsClosed as true.
    /// </summary>
    public class EditorTextView : ITextView
    {
        private readonly EditorTextCaret TextCaret;
        private ViewState OldState;

        public EditorTextView(ITextBuffer Buffer)
        {
            TextBuffer = Buffer;
            TextSnapshot = Buffer.CurrentSnapshot;
            Properties = new PropertyCollection();
            TextCaret = new EditorTextCaret(this);
            Buffer.ChangedHighPriority += Buffer_ChangedHighPriority;
            Buffer.PostChanged += Buffer_PostChanged;
        }

        public PropertyCollection Properties { get; private set; }
        public ITextBuffer TextBuffer { get; private set; }
        public ITextSnapshot TextSnapshot { get; private set; }
        /// <summary>
        /// VisualSnapshot is the same snapshot as TextSnapshot here; in Visual Studio it is the
        /// visual buffer's snapshot, which can differ from the text snapshot when text is collapsed
        /// or elided.
        /// </summary>
        public ITextSnapshot VisualSnapshot { get { return TextSnapshot; } }
        public ITextCaret Caret { get { return TextCaret; } }
        public bool IsClosed { get { return false; } }
        public bool InLayout { get { return false; } }

        // A view with no screen: its viewport is empty.
        public double ViewportLeft { get { return 0; } set { } }
        public double ViewportTop { get { return 0; } }
        public double ViewportRight { get { return 0; } }
        public double ViewportBottom { get { return 0; } }
        public double ViewportWidth { get { return 0; } }
        public double ViewportHeight { get { return 0; } }

        public event EventHandler<TextViewLayoutChangedEventArgs> LayoutChanged;
        public event EventHandler ViewportLeftChanged;
        public event EventHandler ViewportHeightChanged;
        public event EventHandler ViewportWidthChanged;
        public event EventHandler<MouseHoverEventArgs> MouseHover;
        /// <summary>The mouse moved over a point of the text (sessions that track the mouse follow it).</summary>
        public event EventHandler<SnapshotPoint> MouseMoved;
        public event EventHandler Closed;
        public event EventHandler LostAggregateFocus;
        public event EventHandler GotAggregateFocus;

        private void Buffer_ChangedHighPriority(object sender, TextContentChangedEventArgs e)
        {
            OldState = new ViewState(this);
            TextSnapshot = e.After;
            TextCaret.Follow(e.After);
        }

        private void Buffer_PostChanged(object sender, EventArgs e)
        {
            if (OldState == null)
                return;
            var Old = OldState;
            OldState = null;
            // The layout change here always carries empty lists of new or reformatted and
            // translated lines, unlike Visual Studio's view, whose event lists the formatted lines
            // an edit or scroll added or moved; it is also raised only after buffer edits, never
            // on scrolling or resizing.
            if (LayoutChanged != null)
                LayoutChanged(this, new TextViewLayoutChangedEventArgs(Old, new ViewState(this), new ITextViewLine[0], new ITextViewLine[0]));
        }

        /// <summary>
        /// The mouse rests over the given position of the current text, as when the user hovers there.
        /// </summary>
        public void HoverAt(int Position)
        {
            var Point = new SnapshotPoint(TextSnapshot, Position);
            if (MouseMoved != null)
                MouseMoved(this, Point);
            if (MouseHover != null)
                MouseHover(this, new MouseHoverEventArgs(this, Position, new EditorMappingPoint(Point)));
        }

        public IBufferGraph BufferGraph { get { return TextBuffer.Properties.GetOrCreateSingletonProperty(() => new EditorBufferGraph(TextBuffer)); } }

        // Members nothing in the project calls (or only its WPF parts do).
        public void Close() { throw new NotSupportedException(); }
        public IViewScroller ViewScroller { get { throw new NotSupportedException(); } }
        public ITextViewLineCollection TextViewLines { get { throw new NotSupportedException(); } }
        public ITextSelection Selection { get { throw new NotSupportedException(); } }
        public ITrackingSpan ProvisionalTextHighlight { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public ITextViewRoleSet Roles { get { throw new NotSupportedException(); } }
        public ITextViewModel TextViewModel { get { throw new NotSupportedException(); } }
        public ITextDataModel TextDataModel { get { throw new NotSupportedException(); } }
        public double MaxTextRightCoordinate { get { throw new NotSupportedException(); } }
        public double LineHeight { get { throw new NotSupportedException(); } }
        public IEditorOptions Options { get { throw new NotSupportedException(); } }
        public bool IsMouseOverViewOrAdornments { get { throw new NotSupportedException(); } }
        public bool HasAggregateFocus { get { throw new NotSupportedException(); } }
        public void DisplayTextLineContainingBufferPosition(SnapshotPoint bufferPosition, double verticalDistance, ViewRelativePosition relativeTo) { throw new NotSupportedException(); }
        public void DisplayTextLineContainingBufferPosition(SnapshotPoint bufferPosition, double verticalDistance, ViewRelativePosition relativeTo, double? viewportWidthOverride, double? viewportHeightOverride) { throw new NotSupportedException(); }
        public SnapshotSpan GetTextElementSpan(SnapshotPoint point) { throw new NotSupportedException(); }
        public void QueueSpaceReservationStackRefresh() { throw new NotSupportedException(); }
        public ITextViewLine GetTextViewLineContainingBufferPosition(SnapshotPoint bufferPosition) { throw new NotSupportedException(); }
    }

    public class EditorTextCaret : ITextCaret
    {
        private readonly EditorTextView View;
        private CaretPosition CurrentPosition;

        internal EditorTextCaret(EditorTextView View)
        {
            this.View = View;
            CurrentPosition = MakePosition(new SnapshotPoint(View.TextSnapshot, 0), PositionAffinity.Successor);
        }

        public CaretPosition Position { get { return CurrentPosition; } }
        /// <summary>
        /// Virtual space and overwrite mode are always off in this stub; in Visual Studio the caret
        /// can sit past a line's end in virtual space, and OverwriteMode follows the Insert key.
        /// </summary>
        public bool InVirtualSpace { get { return false; } }
        public bool OverwriteMode { get { return false; } }
        public bool IsHidden { get; set; }

        public event EventHandler<CaretPositionChangedEventArgs> PositionChanged;

        private static CaretPosition MakePosition(SnapshotPoint Point, PositionAffinity Affinity)
        {
            return new CaretPosition(new VirtualSnapshotPoint(Point), new EditorMappingPoint(Point), Affinity);
        }

        private CaretPosition SetPosition(SnapshotPoint Point, PositionAffinity Affinity)
        {
            if (Point.Snapshot != View.TextSnapshot)
                Point = Point.TranslateTo(View.TextSnapshot, PointTrackingMode.Positive);
            var Old = CurrentPosition;
            CurrentPosition = MakePosition(Point, Affinity);
            if (Old.BufferPosition.Position != Point.Position && PositionChanged != null)
                PositionChanged(this, new CaretPositionChangedEventArgs(View, Old, CurrentPosition));
            return CurrentPosition;
        }

        /// <summary>
        /// Keeps the caret on its character across an edit; text typed at the caret goes before it.
        /// </summary>
        internal void Follow(ITextSnapshot After)
        {
            SetPosition(CurrentPosition.BufferPosition.TranslateTo(After, PointTrackingMode.Positive), CurrentPosition.Affinity);
        }

        public CaretPosition MoveTo(SnapshotPoint bufferPosition) { return SetPosition(bufferPosition, PositionAffinity.Successor); }
        public CaretPosition MoveTo(SnapshotPoint bufferPosition, PositionAffinity caretAffinity) { return SetPosition(bufferPosition, caretAffinity); }
        /// <summary>
        /// captureHorizontalPosition is ignored here; in Visual Studio it decides whether the move
        /// updates the caret's preferred horizontal coordinate used by later up and down moves.
        /// </summary>
        public CaretPosition MoveTo(SnapshotPoint bufferPosition, PositionAffinity caretAffinity, bool captureHorizontalPosition) { return SetPosition(bufferPosition, caretAffinity); }
        /// <summary>
        /// Any virtual spaces of the point are dropped, so the caret lands on the line's real end,
        /// whereas Visual Studio can place the caret in virtual space.
        /// </summary>
        public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition) { return SetPosition(bufferPosition.Position, PositionAffinity.Successor); }
        public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition, PositionAffinity caretAffinity) { return SetPosition(bufferPosition.Position, caretAffinity); }
        public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition, PositionAffinity caretAffinity, bool captureHorizontalPosition) { return SetPosition(bufferPosition.Position, caretAffinity); }

        /// <summary>
        /// Does nothing in this stub; in Visual Studio it scrolls the view until the caret is on
        /// screen.
        /// </summary>
        public void EnsureVisible()
        {
        }

        // Members that need the view's WPF layout.
        public ITextViewLine ContainingTextViewLine { get { throw new NotSupportedException(); } }
        public double Left { get { throw new NotSupportedException(); } }
        public double Width { get { throw new NotSupportedException(); } }
        public double Right { get { throw new NotSupportedException(); } }
        public double Top { get { throw new NotSupportedException(); } }
        public double Height { get { throw new NotSupportedException(); } }
        public double Bottom { get { throw new NotSupportedException(); } }
        public CaretPosition MoveTo(ITextViewLine textLine, double xCoordinate) { throw new NotSupportedException(); }
        public CaretPosition MoveTo(ITextViewLine textLine, double xCoordinate, bool captureHorizontalPosition) { throw new NotSupportedException(); }
        public CaretPosition MoveTo(ITextViewLine textLine) { throw new NotSupportedException(); }
        public CaretPosition MoveToPreferredCoordinates() { throw new NotSupportedException(); }
        public CaretPosition MoveToNextCaretPosition() { throw new NotSupportedException(); }
        public CaretPosition MoveToPreviousCaretPosition() { throw new NotSupportedException(); }
    }

    /// <summary>
    /// A point of a buffer seen from the buffer itself (the stand-in has no projection buffers).
    /// </summary>
    public class EditorMappingPoint : IMappingPoint
    {
        private readonly ITrackingPoint Point;

        public EditorMappingPoint(SnapshotPoint Point)
        {
            AnchorBuffer = Point.Snapshot.TextBuffer;
            this.Point = Point.Snapshot.CreateTrackingPoint(Point.Position, PointTrackingMode.Positive);
        }

        public ITextBuffer AnchorBuffer { get; private set; }

        public SnapshotPoint? GetPoint(ITextBuffer targetBuffer, PositionAffinity affinity)
        {
            return targetBuffer == AnchorBuffer ? Point.GetPoint(targetBuffer.CurrentSnapshot) : (SnapshotPoint?)null;
        }

        public SnapshotPoint? GetPoint(Predicate<ITextBuffer> match, PositionAffinity affinity)
        {
            return match(AnchorBuffer) ? Point.GetPoint(AnchorBuffer.CurrentSnapshot) : (SnapshotPoint?)null;
        }

        public SnapshotPoint? GetPoint(ITextSnapshot targetSnapshot, PositionAffinity affinity) { throw new NotSupportedException(); }
        public SnapshotPoint? GetInsertionPoint(Predicate<ITextBuffer> match) { throw new NotSupportedException(); }
        public IBufferGraph BufferGraph { get { throw new NotSupportedException(); } }
    }

    /// <summary>
    /// The buffer graph of a view over one buffer (the stand-in has no projection buffers): mapping
    /// down or up reaches that buffer's snapshots only.
    /// </summary>
    public class EditorBufferGraph : IBufferGraph
    {
        public EditorBufferGraph(ITextBuffer Buffer)
        {
            TopBuffer = Buffer;
        }

        public ITextBuffer TopBuffer { get; private set; }

        public SnapshotPoint? MapDownToFirstMatch(SnapshotPoint position, PointTrackingMode trackingMode, Predicate<ITextSnapshot> match, PositionAffinity affinity)
        {
            if (position.Snapshot.TextBuffer != TopBuffer)
                return null;
            var Point = position.TranslateTo(TopBuffer.CurrentSnapshot, trackingMode);
            return match(Point.Snapshot) ? Point : (SnapshotPoint?)null;
        }

        // Members nothing in the project calls.
        public event EventHandler<GraphBuffersChangedEventArgs> GraphBuffersChanged { add { } remove { } }
        public event EventHandler<GraphBufferContentTypeChangedEventArgs> GraphBufferContentTypeChanged { add { } remove { } }
        public System.Collections.ObjectModel.Collection<ITextBuffer> GetTextBuffers(Predicate<ITextBuffer> match) { throw new NotSupportedException(); }
        public IMappingPoint CreateMappingPoint(SnapshotPoint point, PointTrackingMode trackingMode) { throw new NotSupportedException(); }
        public IMappingSpan CreateMappingSpan(SnapshotSpan span, SpanTrackingMode trackingMode) { throw new NotSupportedException(); }
        public SnapshotPoint? MapDownToBuffer(SnapshotPoint position, PointTrackingMode trackingMode, ITextBuffer targetBuffer, PositionAffinity affinity) { throw new NotSupportedException(); }
        public SnapshotPoint? MapDownToSnapshot(SnapshotPoint position, PointTrackingMode trackingMode, ITextSnapshot targetSnapshot, PositionAffinity affinity) { throw new NotSupportedException(); }
        public SnapshotPoint? MapDownToInsertionPoint(SnapshotPoint position, PointTrackingMode trackingMode, Predicate<ITextSnapshot> match) { throw new NotSupportedException(); }
        public NormalizedSnapshotSpanCollection MapDownToBuffer(SnapshotSpan span, SpanTrackingMode trackingMode, ITextBuffer targetBuffer) { throw new NotSupportedException(); }
        public NormalizedSnapshotSpanCollection MapDownToSnapshot(SnapshotSpan span, SpanTrackingMode trackingMode, ITextSnapshot targetSnapshot) { throw new NotSupportedException(); }
        public NormalizedSnapshotSpanCollection MapDownToFirstMatch(SnapshotSpan span, SpanTrackingMode trackingMode, Predicate<ITextSnapshot> match) { throw new NotSupportedException(); }
        public SnapshotPoint? MapUpToBuffer(SnapshotPoint point, PointTrackingMode trackingMode, PositionAffinity affinity, ITextBuffer targetBuffer) { throw new NotSupportedException(); }
        public SnapshotPoint? MapUpToSnapshot(SnapshotPoint point, PointTrackingMode trackingMode, PositionAffinity affinity, ITextSnapshot targetSnapshot) { throw new NotSupportedException(); }
        public SnapshotPoint? MapUpToFirstMatch(SnapshotPoint point, PointTrackingMode trackingMode, Predicate<ITextSnapshot> match, PositionAffinity affinity) { throw new NotSupportedException(); }
        public NormalizedSnapshotSpanCollection MapUpToBuffer(SnapshotSpan span, SpanTrackingMode trackingMode, ITextBuffer targetBuffer) { throw new NotSupportedException(); }
        public NormalizedSnapshotSpanCollection MapUpToSnapshot(SnapshotSpan span, SpanTrackingMode trackingMode, ITextSnapshot targetSnapshot) { throw new NotSupportedException(); }
        public NormalizedSnapshotSpanCollection MapUpToFirstMatch(SnapshotSpan span, SpanTrackingMode trackingMode, Predicate<ITextSnapshot> match) { throw new NotSupportedException(); }
    }
}
