// Stands in for Visual Studio's editor text model (the text buffer behind an open document): a
// buffer whose text lives in immutable snapshots, one version per edit carrying that edit's
// changes, lines, tracking points and spans that follow the edits, the ITextDocument with the
// file's path, and content and classification types. Only the members the project calls do work;
// the rest throw.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace VsHost
{
    /// <summary>A content type or a classification type: a name with base types of its kind.</summary>
    public class EditorType : IContentType, IClassificationType
    {
        private readonly List<EditorType> Bases;

        public EditorType(string TypeName, IEnumerable<EditorType> BaseTypes)
        {
            this.TypeName = TypeName;
            Bases = BaseTypes == null ? new List<EditorType>() : BaseTypes.ToList();
        }

        public string TypeName { get; private set; }

        public string DisplayName { get { return TypeName; } }

        public string Classification { get { return TypeName; } }

        IEnumerable<IContentType> IContentType.BaseTypes { get { return Bases; } }

        IEnumerable<IClassificationType> IClassificationType.BaseTypes { get { return Bases; } }

        public bool IsOfType(string Type)
        {
            return string.Equals(TypeName, Type, StringComparison.OrdinalIgnoreCase) || Bases.Any(b => b.IsOfType(Type));
        }

        public override string ToString()
        {
            return TypeName;
        }
    }

    public class EditorTextBuffer : ITextBuffer
    {
        private EditorTextSnapshot Current;
        private bool Editing;

        public EditorTextBuffer(string Text, IContentType ContentType)
        {
            Properties = new PropertyCollection();
            this.ContentType = ContentType;
            var Version = new EditorTextVersion(this, 0, Text.Length);
            Current = new EditorTextSnapshot(this, Version, Text);
        }

        public PropertyCollection Properties { get; private set; }
        public IContentType ContentType { get; private set; }
        public ITextSnapshot CurrentSnapshot { get { return Current; } }
        public bool EditInProgress { get { return Editing; } }

        public event EventHandler<SnapshotSpanEventArgs> ReadOnlyRegionsChanged;
        public event EventHandler<TextContentChangedEventArgs> Changed;
        public event EventHandler<TextContentChangedEventArgs> ChangedLowPriority;
        public event EventHandler<TextContentChangedEventArgs> ChangedHighPriority;
        public event EventHandler<TextContentChangingEventArgs> Changing;
        public event EventHandler PostChanged;
        public event EventHandler<ContentTypeChangedEventArgs> ContentTypeChanged;

        public ITextEdit CreateEdit(EditOptions options, int? reiteratedVersionNumber, object editTag)
        {
            if (Editing)
                throw new InvalidOperationException("An edit is already open on this buffer.");
            Editing = true;
            return new EditorTextEdit(this, Current, options, editTag);
        }

        public ITextEdit CreateEdit()
        {
            return CreateEdit(EditOptions.None, null, null);
        }

        /// <summary>
        /// CheckEditAccess always returns true in this stub, whereas the Visual Studio buffer
        /// returns false on a thread other than the one that has taken ownership of the buffer.
        /// </summary>
        public bool CheckEditAccess()
        {
            return true;
        }

        public ITextSnapshot Insert(int position, string text)
        {
            using (var Edit = CreateEdit())
            {
                Edit.Insert(position, text);
                return Edit.Apply();
            }
        }

        public ITextSnapshot Delete(Span deleteSpan)
        {
            using (var Edit = CreateEdit())
            {
                Edit.Delete(deleteSpan);
                return Edit.Apply();
            }
        }

        public ITextSnapshot Replace(Span replaceSpan, string replaceWith)
        {
            using (var Edit = CreateEdit())
            {
                Edit.Replace(replaceSpan, replaceWith);
                return Edit.Apply();
            }
        }

        /// <summary>
        /// Every IsReadOnly overload returns false because this stub keeps no read-only regions;
        /// the Visual Studio buffer answers from the regions set through read-only region edits.
        /// </summary>
        public bool IsReadOnly(int position) { return false; }
        public bool IsReadOnly(int position, bool isEdit) { return false; }
        public bool IsReadOnly(Span span) { return false; }
        public bool IsReadOnly(Span span, bool isEdit) { return false; }

        internal void EndEdit()
        {
            Editing = false;
        }

        /// <summary>
        /// Applies an edit's changes (positions in the edit's snapshot): asks Changing listeners,
        /// makes the next version and snapshot, then raises Changed (high, normal, low) and PostChanged.
        /// </summary>
        internal ITextSnapshot ApplyEdit(EditorTextSnapshot Before, List<KeyValuePair<Span, string>> Edits, EditOptions Options, object EditTag, out bool Canceled)
        {
            Canceled = false;
            if (Before != Current)
                throw new InvalidOperationException("The buffer changed after this edit was created.");
            if (Edits.Count == 0)
                return Current;
            bool Cancel = false;
            if (Changing != null)
                Changing(this, new TextContentChangingEventArgs(Before, EditTag, e => Cancel = true));
            if (Cancel)
            {
                Canceled = true;
                return Current;
            }

            var Sorted = Edits.OrderBy(e => e.Key.Start).ThenBy(e => e.Key.End).ToList();
            var Text = new StringBuilder();
            var Changes = new List<ITextChange>();
            var OldText = Before.GetText();
            int Position = 0, Delta = 0;
            foreach (var Edit in Sorted)
            {
                if (Edit.Key.Start < Position)
                    throw new InvalidOperationException("Overlapping changes in one edit.");
                Text.Append(OldText, Position, Edit.Key.Start - Position);
                Text.Append(Edit.Value);
                var Change = new EditorTextChange(Edit.Key.Start, Edit.Key.Start + Delta, OldText.Substring(Edit.Key.Start, Edit.Key.Length), Edit.Value);
                Delta += Change.Delta;
                Position = Edit.Key.End;
                if (Change.OldText.Length > 0 || Change.NewText.Length > 0)
                    Changes.Add(Change);
            }
            Text.Append(OldText, Position, OldText.Length - Position);
            if (Changes.Count == 0)
                return Current;

            var OldVersion = (EditorTextVersion)Before.Version;
            var NewVersion = new EditorTextVersion(this, OldVersion.VersionNumber + 1, Text.Length);
            OldVersion.SetNext(NewVersion, new EditorTextChangeCollection(Changes));
            Current = new EditorTextSnapshot(this, NewVersion, Text.ToString());

            var Args = new TextContentChangedEventArgs(Before, Current, Options, EditTag);
            if (ChangedHighPriority != null)
                ChangedHighPriority(this, Args);
            if (Changed != null)
                Changed(this, Args);
            if (ChangedLowPriority != null)
                ChangedLowPriority(this, Args);
            if (PostChanged != null)
                PostChanged(this, EventArgs.Empty);
            return Current;
        }

        // Members nothing in the project calls.
        public IReadOnlyRegionEdit CreateReadOnlyRegionEdit() { throw new NotSupportedException(); }
        public void TakeThreadOwnership() { throw new NotSupportedException(); }
        public void ChangeContentType(IContentType newContentType, object editTag) { throw new NotSupportedException(); }
        public NormalizedSpanCollection GetReadOnlyExtents(Span span) { throw new NotSupportedException(); }
    }

    public class EditorTextEdit : ITextEdit
    {
        private readonly EditorTextBuffer Buffer;
        private readonly EditorTextSnapshot Before;
        private readonly EditOptions Options;
        private readonly object EditTag;
        private readonly List<KeyValuePair<Span, string>> Edits = new List<KeyValuePair<Span, string>>();
        private bool Done;

        internal EditorTextEdit(EditorTextBuffer Buffer, EditorTextSnapshot Before, EditOptions Options, object EditTag)
        {
            this.Buffer = Buffer;
            this.Before = Before;
            this.Options = Options;
            this.EditTag = EditTag;
        }

        public ITextSnapshot Snapshot { get { return Before; } }
        public bool Canceled { get; private set; }
        public bool HasEffectiveChanges { get { return Edits.Any(e => e.Key.Length > 0 || e.Value.Length > 0); } }
        /// <summary>
        /// HasFailedChanges is fixed at false and Replace always returns true, because nothing here
        /// is read-only; in Visual Studio a change that touches a read-only region is refused and
        /// reported through both of them.
        /// </summary>
        public bool HasFailedChanges { get { return false; } }

        public bool Insert(int position, string text)
        {
            return Replace(new Span(position, 0), text);
        }

        public bool Insert(int position, char[] characterBuffer, int startIndex, int length)
        {
            return Replace(new Span(position, 0), new string(characterBuffer, startIndex, length));
        }

        public bool Delete(Span deleteSpan)
        {
            return Replace(deleteSpan, "");
        }

        public bool Delete(int startPosition, int charsToDelete)
        {
            return Replace(new Span(startPosition, charsToDelete), "");
        }

        public bool Replace(int startPosition, int charsToReplace, string replaceWith)
        {
            return Replace(new Span(startPosition, charsToReplace), replaceWith);
        }

        public bool Replace(Span replaceSpan, string replaceWith)
        {
            if (Done)
                throw new InvalidOperationException("The edit has been applied or canceled.");
            if (replaceSpan.End > Before.Length)
                throw new ArgumentOutOfRangeException("replaceSpan");
            Edits.Add(new KeyValuePair<Span, string>(replaceSpan, replaceWith ?? ""));
            return true;
        }

        public ITextSnapshot Apply()
        {
            if (Done)
                throw new InvalidOperationException("The edit has been applied or canceled.");
            Done = true;
            try
            {
                bool WasCanceled;
                var After = Buffer.ApplyEdit(Before, Edits, Options, EditTag, out WasCanceled);
                Canceled = WasCanceled;
                return After;
            }
            finally
            {
                Buffer.EndEdit();
            }
        }

        public void Cancel()
        {
            if (!Done)
                Buffer.EndEdit();
            Done = true;
            Canceled = true;
        }

        public void Dispose()
        {
            if (!Done)
                Cancel();
        }
    }

    public class EditorTextChange : ITextChange
    {
        public EditorTextChange(int OldPosition, int NewPosition, string OldText, string NewText)
        {
            this.OldPosition = OldPosition;
            this.NewPosition = NewPosition;
            this.OldText = OldText;
            this.NewText = NewText;
        }

        public int OldPosition { get; private set; }
        public int NewPosition { get; private set; }
        public string OldText { get; private set; }
        public string NewText { get; private set; }
        public int OldLength { get { return OldText.Length; } }
        public int NewLength { get { return NewText.Length; } }
        public int OldEnd { get { return OldPosition + OldLength; } }
        public int NewEnd { get { return NewPosition + NewLength; } }
        public Span OldSpan { get { return new Span(OldPosition, OldLength); } }
        public Span NewSpan { get { return new Span(NewPosition, NewLength); } }
        public int Delta { get { return NewLength - OldLength; } }
        public int LineCountDelta { get { return EditorTextSnapshot.LineBreakEnds(NewText).Count() - EditorTextSnapshot.LineBreakEnds(OldText).Count(); } }

        public override string ToString()
        {
            return string.Format("{0}: '{1}' -> '{2}'", OldPosition, OldText, NewText);
        }
    }

    public class EditorTextChangeCollection : ReadOnlyCollection<ITextChange>, INormalizedTextChangeCollection
    {
        public EditorTextChangeCollection(IList<ITextChange> Changes) : base(Changes) { }

        public bool IncludesLineChanges
        {
            get { return this.Any(c => EditorTextSnapshot.LineBreakEnds(c.OldText).Any() || EditorTextSnapshot.LineBreakEnds(c.NewText).Any()); }
        }
    }

    public class EditorTextVersion : ITextVersion
    {
        internal EditorTextVersion(EditorTextBuffer Buffer, int VersionNumber, int Length)
        {
            TextBuffer = Buffer;
            this.VersionNumber = VersionNumber;
            this.Length = Length;
        }

        public ITextVersion Next { get; private set; }
        public INormalizedTextChangeCollection Changes { get; private set; }
        public ITextBuffer TextBuffer { get; private set; }
        public int Length { get; private set; }
        public int VersionNumber { get; private set; }
        /// <summary>
        /// ReiteratedVersionNumber always equals VersionNumber here, since CreateEdit ignores its
        /// reiteratedVersionNumber argument; Visual Studio keeps the earlier number passed in, as
        /// undo and redo do.
        /// </summary>
        public int ReiteratedVersionNumber { get { return VersionNumber; } }

        internal void SetNext(EditorTextVersion Next, INormalizedTextChangeCollection Changes)
        {
            this.Changes = Changes;
            this.Next = Next;
        }

        /// <summary>
        /// Moves a position of this version through the changes of every later version up to Target.
        /// A position on a changed span (its ends included) goes to the new text's end (Positive) or
        /// start (Negative), as SnapshotPoint.TranslateTo does; one after it moves with the text.
        /// </summary>
        internal int TrackPosition(int Position, PointTrackingMode Mode, ITextVersion Target)
        {
            if (Target.VersionNumber < VersionNumber)
                throw new NotSupportedException("Tracking back in time.");
            ITextVersion Version = this;
            while (Version != Target)
            {
                int Delta = 0;
                int Result = -1;
                foreach (var Change in Version.Changes)
                {
                    if (Position < Change.OldPosition)
                        break;
                    if (Position > Change.OldEnd)
                    {
                        Delta += Change.Delta;
                        continue;
                    }
                    Result = Mode == PointTrackingMode.Positive ? Change.NewEnd : Change.NewPosition;
                    break;
                }
                Position = Result >= 0 ? Result : Position + Delta;
                Version = Version.Next;
            }
            return Position;
        }

        internal Span TrackSpan(Span Span, SpanTrackingMode Mode, ITextVersion Target)
        {
            var StartMode = Mode == SpanTrackingMode.EdgeExclusive || Mode == SpanTrackingMode.EdgePositive ? PointTrackingMode.Positive : PointTrackingMode.Negative;
            var EndMode = Mode == SpanTrackingMode.EdgeInclusive || Mode == SpanTrackingMode.EdgePositive ? PointTrackingMode.Positive : PointTrackingMode.Negative;
            int Start = TrackPosition(Span.Start, StartMode, Target);
            int End = Math.Max(Start, TrackPosition(Span.End, EndMode, Target));
            return Span.FromBounds(Start, End);
        }

        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode)
        {
            return new EditorTrackingPoint(this, position, trackingMode);
        }

        /// <summary>
        /// The fidelity argument is ignored, and every tracking point and span reports Forward;
        /// Visual Studio honours UndoRedo fidelity, keeping history so that a position returns to
        /// its old place after an undo.
        /// </summary>
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity)
        {
            return new EditorTrackingPoint(this, position, trackingMode);
        }

        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode)
        {
            return new EditorTrackingSpan(this, span, trackingMode);
        }

        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity)
        {
            return new EditorTrackingSpan(this, span, trackingMode);
        }

        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode)
        {
            return new EditorTrackingSpan(this, new Span(start, length), trackingMode);
        }

        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity)
        {
            return new EditorTrackingSpan(this, new Span(start, length), trackingMode);
        }

        public ITrackingSpan CreateCustomTrackingSpan(Span span, TrackingFidelityMode trackingFidelity, object customState, CustomTrackToVersion behavior) { throw new NotSupportedException(); }

        public override string ToString()
        {
            return "V" + VersionNumber;
        }
    }

    public class EditorTrackingPoint : ITrackingPoint
    {
        private readonly EditorTextVersion Version;
        private readonly int Position;

        internal EditorTrackingPoint(EditorTextVersion Version, int Position, PointTrackingMode Mode)
        {
            this.Version = Version;
            this.Position = Position;
            TrackingMode = Mode;
        }

        public ITextBuffer TextBuffer { get { return Version.TextBuffer; } }
        public PointTrackingMode TrackingMode { get; private set; }
        public TrackingFidelityMode TrackingFidelity { get { return TrackingFidelityMode.Forward; } }

        public SnapshotPoint GetPoint(ITextSnapshot snapshot)
        {
            return new SnapshotPoint(snapshot, GetPosition(snapshot));
        }

        public int GetPosition(ITextSnapshot snapshot)
        {
            return Version.TrackPosition(Position, TrackingMode, snapshot.Version);
        }

        public int GetPosition(ITextVersion version)
        {
            return Version.TrackPosition(Position, TrackingMode, version);
        }

        public char GetCharacter(ITextSnapshot snapshot)
        {
            return snapshot[GetPosition(snapshot)];
        }
    }

    public class EditorTrackingSpan : ITrackingSpan
    {
        private readonly EditorTextVersion Version;
        private readonly Span Span;

        internal EditorTrackingSpan(EditorTextVersion Version, Span Span, SpanTrackingMode Mode)
        {
            this.Version = Version;
            this.Span = Span;
            TrackingMode = Mode;
        }

        public ITextBuffer TextBuffer { get { return Version.TextBuffer; } }
        public SpanTrackingMode TrackingMode { get; private set; }
        public TrackingFidelityMode TrackingFidelity { get { return TrackingFidelityMode.Forward; } }

        public SnapshotSpan GetSpan(ITextSnapshot snapshot)
        {
            return new SnapshotSpan(snapshot, Version.TrackSpan(Span, TrackingMode, snapshot.Version));
        }

        public Span GetSpan(ITextVersion version)
        {
            return Version.TrackSpan(Span, TrackingMode, version);
        }

        public string GetText(ITextSnapshot snapshot)
        {
            return GetSpan(snapshot).GetText();
        }

        public SnapshotPoint GetStartPoint(ITextSnapshot snapshot)
        {
            return GetSpan(snapshot).Start;
        }

        public SnapshotPoint GetEndPoint(ITextSnapshot snapshot)
        {
            return GetSpan(snapshot).End;
        }
    }

    public class EditorTextSnapshot : ITextSnapshot
    {
        private readonly string Text;
        private readonly List<int> LineStarts = new List<int>();

        internal EditorTextSnapshot(EditorTextBuffer Buffer, EditorTextVersion Version, string Text)
        {
            TextBuffer = Buffer;
            this.Version = Version;
            this.Text = Text;
            LineStarts.Add(0);
            LineStarts.AddRange(LineBreakEnds(Text));
        }

        /// <summary>The position after each line break (\r\n, \r or \n) of the text.</summary>
        internal static IEnumerable<int> LineBreakEnds(string Text)
        {
            // This stub counts only \r\n, \r and \n as line breaks, while the Visual Studio text
            // model also breaks lines at U+0085, U+2028 and U+2029, so line counts and numbers
            // differ on text holding those characters.
            for (int I = 0; I < Text.Length; I++)
            {
                if (Text[I] == '\r' && I + 1 < Text.Length && Text[I + 1] == '\n')
                    I++;
                if (Text[I] == '\r' || Text[I] == '\n')
                    yield return I + 1;
            }
        }

        public ITextBuffer TextBuffer { get; private set; }
        public IContentType ContentType { get { return TextBuffer.ContentType; } }
        public ITextVersion Version { get; private set; }
        public int Length { get { return Text.Length; } }
        public int LineCount { get { return LineStarts.Count; } }
        public char this[int position] { get { return Text[position]; } }

        public IEnumerable<ITextSnapshotLine> Lines
        {
            get
            {
                for (int I = 0; I < LineStarts.Count; I++)
                    yield return GetLineFromLineNumber(I);
            }
        }

        public string GetText(Span span) { return Text.Substring(span.Start, span.Length); }
        public string GetText(int startIndex, int length) { return Text.Substring(startIndex, length); }
        public string GetText() { return Text; }
        public char[] ToCharArray(int startIndex, int length) { return Text.ToCharArray(startIndex, length); }
        public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) { Text.CopyTo(sourceIndex, destination, destinationIndex, count); }
        public void Write(TextWriter writer, Span span) { writer.Write(GetText(span)); }
        public void Write(TextWriter writer) { writer.Write(Text); }

        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) { return Version.CreateTrackingPoint(position, trackingMode); }
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) { return Version.CreateTrackingPoint(position, trackingMode, trackingFidelity); }
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) { return Version.CreateTrackingSpan(span, trackingMode); }
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) { return Version.CreateTrackingSpan(span, trackingMode, trackingFidelity); }
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) { return Version.CreateTrackingSpan(start, length, trackingMode); }
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) { return Version.CreateTrackingSpan(start, length, trackingMode, trackingFidelity); }

        public ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
        {
            if (lineNumber < 0 || lineNumber >= LineStarts.Count)
                throw new ArgumentOutOfRangeException("lineNumber");
            int Start = LineStarts[lineNumber];
            int EndIncludingBreak = lineNumber + 1 < LineStarts.Count ? LineStarts[lineNumber + 1] : Text.Length;
            int End = EndIncludingBreak;
            if (lineNumber + 1 < LineStarts.Count)
                End -= EndIncludingBreak - Start >= 2 && Text[End - 2] == '\r' && Text[End - 1] == '\n' ? 2 : 1;
            return new EditorTextSnapshotLine(this, lineNumber, Start, End, EndIncludingBreak);
        }

        public ITextSnapshotLine GetLineFromPosition(int position)
        {
            return GetLineFromLineNumber(GetLineNumberFromPosition(position));
        }

        public int GetLineNumberFromPosition(int position)
        {
            if (position < 0 || position > Text.Length)
                throw new ArgumentOutOfRangeException("position");
            int Index = LineStarts.BinarySearch(position);
            return Index >= 0 ? Index : ~Index - 1;
        }

        public override string ToString()
        {
            return "Snapshot " + Version;
        }
    }

    public class EditorTextSnapshotLine : ITextSnapshotLine
    {
        private readonly int StartPosition, EndPosition, BreakEnd;

        internal EditorTextSnapshotLine(ITextSnapshot Snapshot, int LineNumber, int Start, int End, int EndIncludingLineBreak)
        {
            this.Snapshot = Snapshot;
            this.LineNumber = LineNumber;
            StartPosition = Start;
            EndPosition = End;
            BreakEnd = EndIncludingLineBreak;
        }

        public ITextSnapshot Snapshot { get; private set; }
        public int LineNumber { get; private set; }
        public SnapshotPoint Start { get { return new SnapshotPoint(Snapshot, StartPosition); } }
        public SnapshotPoint End { get { return new SnapshotPoint(Snapshot, EndPosition); } }
        public SnapshotPoint EndIncludingLineBreak { get { return new SnapshotPoint(Snapshot, BreakEnd); } }
        public SnapshotSpan Extent { get { return new SnapshotSpan(Start, End); } }
        public SnapshotSpan ExtentIncludingLineBreak { get { return new SnapshotSpan(Start, EndIncludingLineBreak); } }
        public int Length { get { return EndPosition - StartPosition; } }
        public int LengthIncludingLineBreak { get { return BreakEnd - StartPosition; } }
        public int LineBreakLength { get { return BreakEnd - EndPosition; } }
        public string GetText() { return Extent.GetText(); }
        public string GetTextIncludingLineBreak() { return ExtentIncludingLineBreak.GetText(); }
        public string GetLineBreakText() { return Snapshot.GetText(EndPosition, BreakEnd - EndPosition); }
    }

    /// <summary>
    /// The document behind a buffer: the file it was read from.
    /// </summary>
    public class EditorTextDocument : ITextDocument
    {
        public EditorTextDocument(string FilePath, ITextBuffer TextBuffer)
        {
            this.FilePath = FilePath;
            this.TextBuffer = TextBuffer;
        }

        public string FilePath { get; private set; }
        public ITextBuffer TextBuffer { get; private set; }

        public event EventHandler<EncodingChangedEventArgs> EncodingChanged;
        public event EventHandler<TextDocumentFileActionEventArgs> FileActionOccurred;
        public event EventHandler DirtyStateChanged;

        public void Dispose()
        {
        }

        // Members nothing in the project calls.
        public bool IsDirty { get { throw new NotSupportedException(); } }
        public DateTime LastSavedTime { get { throw new NotSupportedException(); } }
        public DateTime LastContentModifiedTime { get { throw new NotSupportedException(); } }
        public Encoding Encoding { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public bool IsReloading { get { throw new NotSupportedException(); } }
        public void SetEncoderFallback(EncoderFallback fallback) { throw new NotSupportedException(); }
        public void Rename(string newFilePath) { throw new NotSupportedException(); }
        public ReloadResult Reload() { throw new NotSupportedException(); }
        public ReloadResult Reload(EditOptions options) { throw new NotSupportedException(); }
        public void Save() { throw new NotSupportedException(); }
        public void SaveAs(string filePath, bool overwrite) { throw new NotSupportedException(); }
        public void SaveAs(string filePath, bool overwrite, bool createFolder) { throw new NotSupportedException(); }
        public void SaveAs(string filePath, bool overwrite, IContentType newContentType) { throw new NotSupportedException(); }
        public void SaveAs(string filePath, bool overwrite, bool createFolder, IContentType newContentType) { throw new NotSupportedException(); }
        public void SaveCopy(string filePath, bool overwrite) { throw new NotSupportedException(); }
        public void SaveCopy(string filePath, bool overwrite, bool createFolder) { throw new NotSupportedException(); }
        public void UpdateDirtyState(bool isDirty, DateTime lastContentModifiedTime) { throw new NotSupportedException(); }
    }
}
