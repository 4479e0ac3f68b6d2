/*
 * Re-indents code as the user types: once the next command target has handled a Return or a typed
 * character, a closing brace re-indents its enclosing block, and a newline or semicolon re-indents
 * the current line. IndentCurrent finds that line from the caret and passes it to CodeOrganizer,
 * using the view and service provider kept from construction.
 */
using System;
using System.Runtime.InteropServices;

using VSDP.Common;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Calvenex.VSDP.EditorExtensions
{
    public class CodeOrganizerFilter : VSDPCommandTarget
    {
        private CodeOrganizerFilter(IWpfTextView View, SVsServiceProvider Services)
        {
            this.View = View;
            this.Services = Services;
        }

        IWpfTextView View;
        SVsServiceProvider Services;

        /// <summary>
        /// Scope true re-indents the whole block and false only the line; the method returns false
        /// when the caret has no position in a non-projection buffer, and true otherwise.
        /// </summary>
        bool IndentCurrent(bool Scope)
        {   
            // Map the caret to the first non-projection buffer.
            SnapshotPoint? cur =
                View.Caret.Position.Point.GetPoint(
                Buffer => !Buffer.ContentType.IsOfType("projection"), PositionAffinity.Predecessor);
            if (cur == null)
                return false;

            // IndentBlock and IndentLine both work on the current line.
            //   Indenting the line immediately after the cursor is wrong.
            SnapshotPoint c = cur.Value - 1;
            if (Scope)
                CodeOrganizer.IndentBlock(c);
            else
                CodeOrganizer.IndentLine(c);

            return true;
        }

        /// <summary>
        /// The filter is limited to file text views.
        /// </summary>
        protected override FilterTarget AllowedTargets
        {
            get { return FilterTarget.FileTextView; }
        }

        protected override int HandleCommand(VSDPCommand Command, uint CommandOptions, IntPtr Input, IntPtr Output)
        {
            // While automation runs, the command goes on to the next target and nothing is
            // indented.
            if (VsShellUtilities.IsInAutomationFunction(Services))
            {
                Guid Container = Command.CommandContainer;
                return Next.Exec(ref Container, Command.CommandID, CommandOptions, Input, Output);
            }

            // A zero input pointer is read as a newline, so a command carrying no character still
            // re-indents the current line.
            char c = (Input == IntPtr.Zero) ? '\n' : (char)(ushort)Marshal.GetObjectForNativeVariant(Input);

            Guid container = Command.CommandContainer;
            // The command runs before indenting so that the typed character is already in the
            // buffer, and its result is returned whatever the indenting does.
            int hr = Next.Exec(ref container, Command.CommandID,
               CommandOptions, Input, Output);

            // For example, typing '}' inserts the brace first, then the block around the character
            // just before the caret is re-indented.
            if (c == '}')
                IndentCurrent(true);
            if (c == '\n' || c == ';')
                IndentCurrent(false);

            return hr;
        }

        protected override VSDPCommand[] AcceptedCommands()
        {
            // Return and typed characters are the two commands whose input can end a line or close
            // a block.
            return new VSDPCommand[]
            {
                new VSDPCommand(VSConstants.VSStd2KCmdID.RETURN),
                new VSDPCommand(VSConstants.VSStd2KCmdID.TYPECHAR),
            };
        }
    }
}
