using System;
using System.Collections.Generic;
using System.Text;

namespace PackageUtils
{
    #region ScopeStringbuffer

    [Serializable]
    public class ScopeStringBuffer
    {
        [NonSerialized]
        private StringBuilder Builder;

        [NonSerialized]
        private List<WeakReference> Spans = new List<WeakReference>();

        public event ScopeStringChangedDelegate CharacterAdded;
        public event ScopeStringChangedDelegate CharacterRemoved;
        public event ScopeStringChangedDelegate OnBulkInsert;
        public event ScopeStringChangedDelegate OnClear;

        public ScopeStringBuffer()
        {
            Builder = new StringBuilder();
        }

        public ScopeStringBuffer(string Text)
        {
            Builder = new StringBuilder(Text);
        }

        public ScopeStringBuffer(int Length)
        {
            Builder = new StringBuilder(Length);
        }

        #region Atomic Operations ( indexers + manipulating functions )

        public char this[int Index]
        {
            get { return Builder[Index]; }
            // Changes a character without notifying spans or events.
            set { Builder[Index] = value; }   // UNSAFE!!! DON'T USE!!!
        }

        public void Insert(int Index, char c)
        {
            // The text is changed first, so spans see the new length when they check their range.
            Builder.Insert(Index, c);

            // Update all strings' Spans.
            for (int c1 = 0; c1 < Spans.Count; c1++)
            {
                WeakReference Span = Spans[c1];
                ScopeSpan Target = (ScopeSpan)Span.Target;

                // If the span has been garbage collected, remove it from the list.
                if (Target == null)
                {
                    Spans.RemoveAt(c1);
                    // Steps back so the entry that shifted into this index is still visited.
                    c1--;
                }
                else Target.NotifyCharacterAdded(Index);
            }

            // Notify delegates.
            if (CharacterAdded != null)
                CharacterAdded(this, ScopeStringChange.Added, Index, c.ToString());
        }

        public string ToString(int Start, int Length)
        {
            return Builder.ToString(Start, Length);
        }

        public override string ToString()
        {
            return Builder.ToString();
        }

        public void Remove(int Position)
        {
            // Read before removal so the event can report the removed character.
            char c = Builder[Position];

            // Make the change.
            Builder.Remove(Position, 1);

            // Update all strings' Spans.
            for (int c1 = 0; c1 < Spans.Count; c1++)
            {
                WeakReference Span = Spans[c1];
                ScopeSpan Target = (ScopeSpan)Span.Target;

                // If the span has been garbage collected, remove it from the list.
                if (Target == null)
                {
                    Spans.RemoveAt(c1);
                    c1--;
                }
                else Target.NotifyCharacterRemoved(Position);
            }

            // Notify delegates.
            if (CharacterRemoved != null)
                CharacterRemoved(this, ScopeStringChange.Removed, Position, c.ToString());
        }
        #endregion // Atomic Operations ( indexers + manipulating functions )
            
        #region Properties

        public int Length { get { return Builder.Length; } }

        public int Capacity { get { return Builder.Capacity; } }
        #endregion // Properties

        #region Functions

        public void Clear()
        {
            // Every live span collapses to 0..0 and stays tracked.
            Builder.Clear();

            // Update all strings' Spans.
            for (int c1 = 0; c1 < Spans.Count; c1++)
            {
                WeakReference Span = Spans[c1];
                ScopeSpan Target = (ScopeSpan)Span.Target;

                // If the span has been garbage collected, remove it from the list.
                if (Target == null)
                {
                    Spans.RemoveAt(c1);
                    c1--;
                }
                else Target.NotifyClear();
            }

            // Notify delegates.
            if (OnClear != null)
                OnClear(this, ScopeStringChange.Cleared, 0, "");
        }

        public void BulkInsert(int Index, string Text)
        {
            Builder.Insert(Index, Text);

            // Update all strings' Spans.
            for (int c1 = 0; c1 < Spans.Count; c1++)
            {
                WeakReference Span = Spans[c1];
                ScopeSpan Target = (ScopeSpan)Span.Target;

                // If the span has been garbage collected, remove it from the list.
                if (Target == null)
                {
                    Spans.RemoveAt(c1);
                    c1--;
                }
                else Target.NotifyBulkInsert(Index, Text);
            }

            // Notify delegates.
            if (OnBulkInsert != null)
                OnBulkInsert(this, ScopeStringChange.BulkInsert, Index, Text);
        }

        /// <summary>Overrides the text stored in this StringBuffer.</summary>
        /// <returns>True when the span list was recreated, as after deserialization.</returns>
        internal bool SetText(string Text)
        {
            // Spans are not notified, and after deserialization the span list is null, so it is
            // recreated here.
            Builder = new StringBuilder(Text);

            if (Spans == null)
            {
                Spans = new List<WeakReference>();
                return true;
            }
            return false;
        }

        /// <summary>Adds the specified span to this StringBuffer.</summary>
        internal void AppendSpan(ScopeSpan Span)
        {
            // Null spans and empty spans aren't worth keeping.
            if (Span == null || Span == ScopeSpan.Empty)
                return;

            Spans.Add(new WeakReference(Span));
        }

        private void ClearSpans()
        {
            Spans.Clear();
        }
        #endregion // Functions
    }
    #endregion // ScopeStringBuilder
}
