/*
 * Holds one signature shown by a signature help session and keeps its current parameter in step
 * with the caret. The constructor subscribes to the buffer's edits and the view's caret moves, and
 * both handlers rerun UpdateCurrentParam at the caret. That method counts top-level commas in the
 * applicable span to choose the parameter. Setting CurrentParameter raises CurrentParameterChanged
 * when the value differs. Detach must be called to drop the subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Calvenex.VSDP.Parser;
using Math = System.Math;

namespace Calvenex.VSDP.EditorExtensions
{
    public class Signature : ISignature
    {
        public event EventHandler<CurrentParameterChangedEventArgs> CurrentParameterChanged;

        public ITrackingSpan ApplicableToSpan
        {
            get
            {
                return _Span;
            }
            set
            {
                _Span = value;
            }
        }

        public string Content
        {
            get
            {
                return _Content;
            }
        }

        public IParameter CurrentParameter
        {
            get
            {
                return _CurrentParameter;
            }
            set
            {
                // The event fires only on a real change, passing the previous and new parameter;
                // reruns that pick the same parameter stay silent.
                if (_CurrentParameter != value)
                {
                    IParameter Previous = _CurrentParameter;
                    _CurrentParameter = value;
                    if (CurrentParameterChanged != null)
                    {
                        CurrentParameterChanged(this, new CurrentParameterChangedEventArgs(Previous, _CurrentParameter));
                    }
                }
            }
        }

        public string Documentation
        {
            get
            {
                return _Documentation;
            }
        }

        public ReadOnlyCollection<IParameter> Parameters
        {
            get
            {
                return _Parameters;
            }

            set
            {
                _Parameters = value;
            }
        }

        public string PrettyPrintedContent
        {
            get
            {
                return _PrintedContent;
            }
        }

        private readonly ITextBuffer Buffer;
        private IParameter _CurrentParameter;
        private string _Content, _Documentation;
        private ITrackingSpan _Span;
        private ReadOnlyCollection<IParameter> _Parameters;
        private readonly string _PrintedContent;
        private readonly Module Module;
        private readonly ITextView View;

        /// <summary>
        /// ApplicableToSpan is not set here. It must be set before an edit or caret move reaches
        /// UpdateCurrentParam, which reads it whenever there are parameters.
        /// </summary>
        public Signature(ITextBuffer Buffer, string Content, string Documentation, ReadOnlyCollection<IParameter> Parameters, ITextView View)
        {
            this.Buffer = Buffer;
            _Content = Content;
            _Documentation = Documentation;
            _Parameters = Parameters;
            Module = FileScopeManager.GetScope(Buffer.GetFilePath(), ParseStyle.Full);
            this.View = View;

            // These handlers keep this signature referenced by the buffer and view until Detach
            // removes them.
            Buffer.Changed += OnBufferChanged;
            View.Caret.PositionChanged += Caret_PositionChanged;
        }

        private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            UpdateCurrentParam(View.Caret.Position.BufferPosition);
        }

        /// <summary>
        /// Stops following edits and caret moves, once the session showing the signature is
        /// dismissed.
        /// </summary>
        public void Detach()
        {
            Buffer.Changed -= OnBufferChanged;
            View.Caret.PositionChanged -= Caret_PositionChanged;
        }

        public void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            UpdateCurrentParam(View.Caret.Position.BufferPosition);
        }

        public void UpdateCurrentParam(SnapshotPoint Point)
        {
            // No parameters means no current one, and the span is not read.
            if (_Parameters == null || _Parameters.Count == 0)
            {
                CurrentParameter = null;
                return;
            }

            //Finds the current parameter
            string Text = ApplicableToSpan.GetText(Buffer.CurrentSnapshot);
            int Position = Point.Position;
            int ActualParamNumber = 0;
            // The caret's offset inside the span bounds the scan. A caret at or before the span
            // start gives zero or less, so the loop stops at once and the first parameter is
            // chosen.
            int TextPosition = Position - ApplicableToSpan.GetStartPoint(Buffer.CurrentSnapshot).Position;
            for (int I = 0; I < Text.Length; I++)
            {
                if (I >= TextPosition)//Hit the end before a ','
                {
                    break;
                }
                char Char = Text[I];
                if (Char == ',')
                {
                    ActualParamNumber++;//Multiple parameters
                }
                // An opening bracket after index 0 makes the scan jump to its match, so commas
                // inside nested calls or default constructors are not counted. For "(a, Foo(b, c),
                // d" with the caret at the end, two commas count and parameter 2 is current. An
                // unmatched bracket is not skipped.
                if (ParseHelper.IsBraceExcludingAttribute(Char) && ParseHelper.IsClosingBrace(Char) == false && I != 0)//Making it skip any parameters that have constructors as defaults
                {
                    int Match = ParseHelper.GetMatchingBrace(Text, I);
                    if (Match != -1)
                    {
                        I = Match;
                    }
                }
            }
            // More commas than parameters stay on the last parameter: five parameters and seven
            // commas give index 4.
            CurrentParameter = Parameters[Math.Min(_Parameters.Count - 1, ActualParamNumber)];
        }
    }
}
