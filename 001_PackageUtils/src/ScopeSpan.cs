using System;
using System.Text;

using Microsoft.VisualStudio.Text;

namespace PackageUtils
{
    #region ScopeSpan

    /// <summary>
    /// A span of pure text - i.e. no regex necessary - that can autorefresh itself based on a
    /// ScopeStringBuffer
    /// </summary>
    [Serializable]
    public class ScopeSpan : IEquatable<ScopeSpan>
    {
        /// <summary>
        /// Shared sentinel over a zero-length buffer; AppendSpan compares against it, so this
        /// instance is never tracked by any buffer.
        /// </summary>
        public static readonly ScopeSpan Empty = new ScopeSpan(new ScopeStringBuffer(0), 0, 0);

        #region Members
        private int _Start;
        private int _End;

        private ScopeStringBuffer Text;

        /// <summary>Constructor for deserialization purposes only; DON'T USE!!!</summary>
        private ScopeSpan() { }
        #endregion // Members

        #region Properties

        public int Start    { get { return _Start; } }
        public int End      { get { return _End; } }
        public int Length   { get { return End - Start; } }

        public SnapshotSpan ToSnapshot(ITextSnapshot Snapshot)
        {
            return new SnapshotSpan(Snapshot, Start, Length);
        }
        #endregion // Properties

        #region Constructors

        /// <summary>Initialises a span with a specific range of text.</summary>
        /// <param name="Text">The text the span applies to.</param>
        /// <param name="Start">The start of this span. Must be greater than or equal to zero AND less than or equal to End.</param>
        /// <param name="End">The end of the span. Must be greater than or equal to Start AND less than or equal to Text.Length.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown when Start was less than zero
        /// OR End was greater than Text.Length OR Start was greater than End.</exception>
        public ScopeSpan(ScopeStringBuffer Text, int Start, int End)
        {
            this.Text = Text;
            this._Start = Start;
            this._End = End;

            // Checked after the fields are set so the message covers all cases; a span equal to
            // the whole buffer (End == Text.Length) is allowed.
            if (_Start > _End || _Start < 0 || _End < 0 || _Start > Text.Length || _End > Text.Length)
                throw new ArgumentOutOfRangeException("Start or End were out of range for Text.");

            // Registration is virtual so UntrackedScopeSpan can opt out of receiving edit
            // notifications from the buffer.
            AddToText(Text);
        }

        protected virtual void AddToText(ScopeStringBuffer Text)
        {
            Text.AppendSpan(this);
        }

        public static ScopeSpan FromText(string Text)
        {
            // Untracked because the buffer is private to this span and nothing else can edit it.
            return new UntrackedScopeSpan(new ScopeStringBuffer(Text), 0, Text.Length);
        }
        #endregion // Constructors

        #region Atomic operations

        public void SetStringBufferText(string Text)
        {
            // SetText replaces the text without notifying spans, so this span keeps its old Start
            // and End. It is added to the span list again only when the list was lost with
            // deserialization: a live buffer already tracks it.
            if (this.Text.SetText(Text))
                AddToText(this.Text);
        }

        #endregion // Atomic operations

        #region Feedback functions

        internal void NotifyBulkInsert(int Position, string Characters)
        {
            // Uses >=, so an insert exactly at Start pushes the span right instead of growing it;
            // an insert at End extends the span.
            if (_Start >= Position)
            {
                _Start += Characters.Length;
            }
            if (_End >= Position)
            {
                _End += Characters.Length;
            }
        }

        internal void NotifyClear()
        {
            _Start = 0;
            _End = 0;
        }

        internal void NotifyCharacterRemoved(int Position)
        {
            // Only a removal before Start or End moves it: the character at Start is inside the
            // span and the one at End is outside it, so neither goes below the removed position.
            if (_Start > Position)
            {
                _Start--;
            }
            if (_End > Position)
            {
                _End--;
            }
            // Checked after the shift because the buffer has already shrunk, so Text.Length is the
            // new length here.
            if (_Start > _End || _Start < 0 || _End < 0 || _Start > Text.Length || _End > Text.Length)
                throw new ArgumentOutOfRangeException("Start or End were out of range for Text.");
        }

        internal void NotifyCharacterAdded(int Position)
        {
            if (_Start >= Position)
            {
                _Start++;
            }
            if (_End >= Position)
            {
                _End++;
            }
            if (_Start > _End || _Start < 0 || _End < 0 || _Start > Text.Length || _End > Text.Length)
                throw new ArgumentOutOfRangeException("Start or End were out of range for Text.");
        }
        #endregion // Feedback functions

        #region Content functions

        /// <summary>
        /// Shares the other span's buffer, so the new span is tracked by the same buffer and
        /// follows the same edits.
        /// </summary>
        public ScopeSpan(ScopeSpan Span, int Start, int End) : this(Span.GetFullText(), Start, End) { }

        public bool Contains(ScopeSpan Span)
        {
            return this._Start <= Span.Start && this._End >= Span.End;
        }

        public bool Contains(SnapshotSpan Span)
        {
            return ToSnapshot(Span.Snapshot).Contains(Span);
        }

        public bool Contains(SnapshotPoint Point)
        {
            return Contains(Point.Position);
        }

        public bool Contains(int Point)
        {
            // End is exclusive, so a point at End is outside the span and an empty span contains
            // no point.
            return Start <= Point && End > Point;
        }

        public bool Intersects(SnapshotSpan Span)
        {
            return Span.IntersectsWith(ToSnapshot(Span.Snapshot));
        }

        /// <summary>Returns the characters within this snapshot's range.</summary>
        public string GetText()
        {
            return Text.ToString(Start, (End - Start));
        }

        /// <summary>Returns ALL the characters in this snapshot.</summary>
        public ScopeStringBuffer GetFullText()
        {
            return Text;
        }

        public char this[int Index]
        {
            get
            {
                // Index is relative to Start; it is not limited to Length and can read past End
                // into the rest of the buffer.
                return Text[Index + Start];
            }
        }
        #endregion // Content functions

        #region Overrides

        /// <summary>
        /// Returns a string showing the span's start and end values, as well as the first ten characters
        /// in the range.
        /// </summary>
        public override string ToString()
        {
            var Builder = new StringBuilder(10);
            int c = Start;
            while (Builder.Length < 10)
            {
                if (c >= Text.Length)
                    break;

                char ch = Text[c];

                // Tabs and line breaks are skipped but still advance c, so the preview can reach
                // past End when the span is short.
                if (ch != '\t' && ch != '\n' && ch != '\r')
                    Builder.Append(ch);

                c++;
            }

            return "[" + Start + "..." + End + "] " + Builder.ToString();
        }
        #endregion // Overrides

        #region IEquatable<ScopeSpan> Members

        public bool Equals(ScopeSpan other)
        {
            return other != null && this._Start == other._Start && this._End == other._End
                && (object)this.Text == (object)other.Text;
        }
        #endregion // IEquatable<ScopeSpan> Members
    }
    #endregion // ScopeSpan

    #region UntrackedScopeSpan

    [Serializable]
    public class UntrackedScopeSpan : ScopeSpan
    {
        public UntrackedScopeSpan(ScopeStringBuffer Text, int Start, int End) : base(Text, Start, End) { }

        protected override void AddToText(ScopeStringBuffer Text) { }
    }
    #endregion // UntrackedScopeSpan
}
