/*
 * Opens and closes signature help in a file's text view, driven by the text left of the caret
 * rather than by typed commands. After each caret move or layout change, TriggerIfNeeded walks
 * back from the caret to the nearest parenthesis. An opening one starts a session if none is open,
 * and a closing one dismisses the open session.
 */
using System;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using VSDP.Common;

namespace Calvenex.VSDP.EditorExtensions
{
    public class SignatureHelpFilter : VSDPCommandTarget
    {
        private readonly ITextView TextView;
        private ISignatureHelpSession Session;
        private readonly ISignatureHelpBroker Broker;

        private SignatureHelpFilter(IWpfTextView TextView, ISignatureHelpBroker Broker)
        {
            this.TextView = TextView;
            this.Broker = Broker;
            // Triggering and then dismissing every session for the view means the filter starts
            // with none open.
            Broker.TriggerSignatureHelp(TextView);
            Broker.DismissAllSessions(TextView);
            TextView.Caret.PositionChanged += Caret_PositionChanged;
            TextView.LayoutChanged += TextView_LayoutChanged;
        }

        private void TriggerIfNeeded()
        {
            // A caret at the very start or end of the snapshot leaves any session as it is.
            if (TextView.Caret.Position.BufferPosition != TextView.TextSnapshot.Length && TextView.Caret.Position.BufferPosition != 0)
            {
                for (SnapshotPoint Position = TextView.Caret.Position.BufferPosition - 1; Position.Position > 0; Position -= 1)
                {
                    char Char = Position.GetChar();
                    // For "foo(a) " with the caret at the end, the nearest bracket is ')', so the
                    // session is closed; for "foo(a, " it is '(' and help is shown.
                    if (Char == ')')
                    {
                        if (Session != null)
                        {
                            if (!Session.IsDismissed)
                            {
                                Session.Dismiss();
                                Session = null;
                            }
                        }
                        break;
                    }

                    if (Char == '(')
                    {
                        if (Session == null || Session.IsDismissed)
                        {
                            Session = Broker.TriggerSignatureHelp(TextView);
                        }
                        break;
                    }
                }
            }
        }

        private void TextView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            TriggerIfNeeded();
        }

        private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            TriggerIfNeeded();
        }

        protected override FilterTarget AllowedTargets
        {
            get
            {
                return FilterTarget.FileTextView;
            }
        }

        protected override int HandleCommand(VSDPCommand Command, uint CommandOptions, IntPtr InputPtr, IntPtr Output)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No commands are accepted, so this filter reacts only to the caret and layout events.
        /// </summary>
        protected override VSDPCommand[] AcceptedCommands()
        {
            return new VSDPCommand[0];
        }
    }
}
