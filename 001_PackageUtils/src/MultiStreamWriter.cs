/*
 * Fans text out to a list of TextWriters: each character, each parameterless WriteLine, and each
 * Flush, Close and Dispose is passed to every writer in list order. The class is also an
 * IList<TextWriter> over that same list, so writers can be added or removed between writes.
 * OutputWindow keeps one instance as its shared set of extra output targets.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace PackageUtils
{
    public class MultiStreamWriter : TextWriter, IList<TextWriter>
    {
        public MultiStreamWriter() : this(null) { }
        #region Fields and Properties

        private List<TextWriter> Writers = new List<TextWriter>();

        public MultiStreamWriter(params TextWriter[] Writers)
        {
            // The parameterless constructor passes null, which binds to the params array itself,
            // so Writers arrives as null rather than as a one-element array and becomes an empty
            // list here.
            if (Writers == null)
                Writers = new TextWriter[0];

            this.Writers = new List<TextWriter>(Writers);
        }

        /// <summary>
        /// Reported as UTF-16 whatever encodings the wrapped writers use, since each writer encodes
        /// the characters it receives itself.
        /// </summary>
        public override Encoding Encoding
        {
            get { return Encoding.Unicode; }
        }
        #endregion // Fields and Properties

        #region Overrides

        /// <summary>
        /// TextWriter's string and array overloads end in this per-character call, so overriding it
        /// alone forwards all text; if one writer throws, the loop stops and later writers miss
        /// that character.
        /// </summary>
        public override void Write(char value)
        {
            for (int c = 0; c < Writers.Count; c++) Writers[c].Write(value);
        }

        /// <summary>
        /// Forwarded rather than left to the base, so each writer ends the line with its own
        /// NewLine.
        /// </summary>
        public override void WriteLine()
        {
            for (int c = 0; c < Writers.Count; c++) Writers[c].WriteLine();
        }

        public override void Flush()
        {
            for (int c = 0; c < Writers.Count; c++) Writers[c].Flush();
        }

        public override void Close()
        {
            Writers.ForEach((writer) => writer.Close());
        }

        protected override void Dispose(bool disposing)
        {
            // Every listed writer is disposed whatever the disposing flag is, so this object owns
            // the writers in its list.
            Writers.ForEach((writer) => writer.Dispose());
        }

        public override string ToString()
        {
            return "MultiStreamWriter - Count: " + Writers.Count;
        }
        #endregion // Overrides

        #region IList<TextWriter> Members

        public int IndexOf(TextWriter item)
        {
            return Writers.IndexOf(item);
        }

        public void Insert(int index, TextWriter item)
        {
            Writers.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            Writers.RemoveAt(index);
        }

        public TextWriter this[int index]
        {
            get
            {
                return Writers[index];
            }
            set
            {
                Writers[index] = value;
            }
        }

        public void Add(TextWriter item)
        {
            Writers.Add(item);
        }

        public void Clear()
        {
            Writers.Clear();
        }

        public bool Contains(TextWriter item)
        {
            return Writers.Contains(item);
        }

        public void CopyTo(TextWriter[] array, int arrayIndex)
        {
            Writers.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get 
            {
                return Writers.Count;
            }
        }

        public bool IsReadOnly
        {
            get 
            {
                return false;
            }
        }

        public bool Remove(TextWriter item)
        {
            return Writers.Remove(item);
        }

        public IEnumerator<TextWriter> GetEnumerator()
        {
            return Writers.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Writers.GetEnumerator();
        }
        #endregion // IList<TextWriter> Members
    }
}
