/*
 * Wraps a fixed token array as a read-only IList<Token> with a movable Position, and every
 * mutating interface member throws NotSupportedException. The array is not serialized, so a
 * deserialized stream has no tokens until SetUnderlyingArray points it at another stream's array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Calvenex.VSDP.Parser {

    [Serializable]
    public sealed class TokenStream : IList<Token> {
        [NonSerialized]
        private Token[] Tokens;

        private int _Position;
        public int Position {
            get {
                return _Position;
            }
            set {
                // The valid range is 0 to Count - 1, so a stream of 5 tokens accepts 0 through 4
                // and an empty stream rejects every value; the getter does no check.
                if ( value >= Tokens.Length || value < 0 )
                    throw new ArgumentOutOfRangeException("value");
                _Position = value;
            }
        }

        public TokenStream(IEnumerable<Token> Tokens) {
            // ToArray takes a snapshot, so later changes to the source sequence do not reach this
            // stream.
            this.Tokens = Tokens.ToArray();
        }

        public int IndexOf(Token item) {
            return Array.IndexOf(Tokens, item);
        }

        void IList<Token>.Insert(int index, Token item) {
            throw new NotSupportedException();
        }

        void IList<Token>.RemoveAt(int index) {
            throw new NotSupportedException();
        }

        public Token this[int index] {
            get {
                return Tokens[index];
            }
        }

        Token IList<Token>.this[int index] {
            get {
                return Tokens[index];
            }

            set {
                throw new NotSupportedException();
            }
        }

        void ICollection<Token>.Add(Token item) {
            throw new NotSupportedException();
        }

        void ICollection<Token>.Clear() {
            throw new NotSupportedException();
        }

        public bool Contains(Token item) {
            return Tokens.Contains(item);
        }

        public void CopyTo(Token[] array, int arrayIndex) {
            Tokens.CopyTo(array, arrayIndex);
        }

        public int Count => Tokens.Length;

        public bool IsReadOnly => true;

        bool ICollection<Token>.Remove(Token item) {
            throw new NotSupportedException();
        }

        public IEnumerator<Token> GetEnumerator() {
            foreach ( Token Token in Tokens )
                yield return Token;
        }
        /// <summary>
        /// Returns the internal array itself, so writes through it change this stream and any
        /// stream that shares the array through SetUnderlyingArray.
        /// </summary>
        public Token[] GetUnderlyingArray() {
            return Tokens;
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return Tokens.GetEnumerator();
        }

        /// <summary>
        /// Shares the other stream's array rather than copying it, and keeps Position without
        /// checking it against the new length.
        /// </summary>
        internal void SetUnderlyingArray(TokenStream tokenStream) {
            Tokens = tokenStream.GetUnderlyingArray();
        }
    }
}
