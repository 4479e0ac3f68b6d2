/*
 * Intercepts editor commands in a file text view to drive a completion list through the completion
 * broker. HandleCommand sorts each command. Complete-word requests restart the list, and Return
 * and Tab commit or dismiss an open list. Backspace and Delete are passed on and then refilter,
 * while typed characters can open, commit or refilter the list. Every other command goes to the
 * Next target. The Session field is shared by all these paths and is cleared by the session's
 * Committed and Dismissed events, so null means no list is open.
 */
using System;
using VSDP.Common;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using System.Runtime.InteropServices;

namespace Calvenex.VSDP.EditorExtensions
{
	public class CompletionCommandFilter : VSDPCommandTarget
	{
		#region Private Members

		/// <summary>
		/// The open completion session, or null; it is reset by OnCommit, OnDismiss and by
		/// HandleCommand when it finds the session already dismissed.
		/// </summary>
		ICompletionSession Session;
		ITextView View;
		ICompletionBroker Broker;
		SVsServiceProvider Services;

		private char GetTypeCharacter(IntPtr Pointer)
		{
			// The typed character arrives as a native VARIANT behind the input pointer; the
			// resulting object is unboxed as a ushort and then cast to char.
			return (char)(ushort)Marshal.GetObjectForNativeVariant(Pointer);
		}
		#endregion

		protected override FilterTarget AllowedTargets
		{
			get
			{
				return FilterTarget.FileTextView;
			}
		}

		public CompletionCommandFilter(ITextView View, ICompletionBroker Broker, SVsServiceProvider Services)
		{
			this.Broker=Broker;
			this.View=View;
			this.Services=Services;
		}

		private bool IsSessionActive()
		{
			return Session != null && !Session.IsDismissed;
		}

		protected override int HandleCommand(VSDPCommand Command, uint CommandOptions, IntPtr Input, IntPtr Output)
		{
			// While an automation function runs, commands bypass completion entirely and go
			// straight to the next target.
			if (VsShellUtilities.IsInAutomationFunction(this.Services))
			{
				Guid Container = Command.CommandContainer;
				return Next.Exec(ref Container, Command.CommandID, CommandOptions, Input, Output);
			}
			// Clearing a dismissed session here lets every check below treat null as "no list
			// open".
			if (this.Session != null && this.Session.IsDismissed)
			{
				this.Session=null;
			}
			// Explicit completion requests always replace any open list with a fresh one, and they
			// are not passed on to the next target.
			if (Command == VSConstants.VSStd2KCmdID.AUTOCOMPLETE || Command == VSConstants.VSStd2KCmdID.COMPLETEWORD)
			{
				if (this.Session!=null)
				{
					this.Session.Dismiss();
				}
					this.ShowCompletion();
					return VSConstants.S_OK;
			}

			if (this.Session!=null)
			{
				// With a list open, Return and Tab commit the selected item, or dismiss when
				// nothing is selected; either way the key is swallowed, so no newline or tab is
				// inserted.
				if (Command == VSConstants.VSStd2KCmdID.RETURN || Command == VSConstants.VSStd2KCmdID.TAB)
				{
					if (this.Session.SelectedCompletionSet.SelectionStatus.IsSelected)
						Session.Commit();
					else
						Session.Dismiss();
					return VSConstants.S_OK;
				}
			}
			if (Command == VSConstants.VSStd2KCmdID.BACKSPACE || Command == VSConstants.VSStd2KCmdID.DELETE)
			{
				Guid Container = Command.CommandContainer;
				// The delete runs first, so the list filters against the text after the character
				// has been removed.
				int Result = Next.Exec(ref Container, Command.CommandID, CommandOptions, Input, Output);
        if (IsSessionActive()) this.Session.Filter();
				return Result;
			}

			if (Command == VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				char TypeChar=GetTypeCharacter(Input);
        // With no list open, a letter, digit, '_' or '.' is typed first and a list then opens at
        // the caret; other characters fall through to the plain pass-on at the end.
        if (Session == null)
				{
					if (IsTriggerKey(TypeChar))
					{
						var Container = Command.CommandContainer;
						int Result = Next.Exec(ref Container, Command.CommandID, CommandOptions, Input, Output);
						ShowCompletion();
						return Result;
					}
				}
				else
				{
					// A '.' counts as both commit and trigger: it commits the current item, is
					// typed, then a new list opens for what follows it; other trigger keys refilter
					// the open list.
					if (IsCommitKey(TypeChar) || IsTriggerKey(TypeChar))
					{
            if (IsCommitKey(TypeChar))
            {
              if (Session.SelectedCompletionSet.SelectionStatus.IsSelected)
                Session.Commit();
              else
                Session.Dismiss();
            }
            var Container = Command.CommandContainer;
            int Result = Next.Exec(ref Container, Command.CommandID, CommandOptions, Input, Output);
            // A letter, digit or '_' refilters the still-open list; after a commit the session is
            // already null, so a '.' opens a new list instead.
            if (IsTriggerKey(TypeChar))
              if (this.IsSessionActive())
                this.Session.Filter();
              else
                ShowCompletion();
            return Result;
					}
				}
			}
  		Guid Group = Command.CommandContainer;
			return Next.Exec(ref Group, Command.CommandID, CommandOptions, Input, Output);
		}


		/// <summary>
		/// Every character except letters, digits and '_' commits, including '.', space and
		/// punctuation.
		/// </summary>
		private bool IsCommitKey(char c)
		{
			return !(Char.IsLetterOrDigit(c) || c == '_');
		}
		private bool IsTriggerKey(char c)
		{
			return Char.IsLetterOrDigit(c) || c == '_' || c=='.';
		}
		private void ShowCompletion()
		{

			if (!this.IsSessionActive())
			{
        var CaretPosition=this.View.Caret.Position;
        // Maps the caret down to the first non-projection buffer, taking the side before the
        // caret; without such a point no list is opened.
        SnapshotPoint? Point=CaretPosition.Point.GetPoint(Buffer => !Buffer.ContentType.IsOfType("projection"), PositionAffinity.Predecessor);
        if (Point == null) return;
        var Position=Point.Value;
        // Steps forward past '.' characters so the list starts after the dot: in "a.b" a point at
        // 1 on '.' moves to 2. It never advances onto the last character of the snapshot.
        while (Position.Position < Position.Snapshot.Length-1 && Position.GetChar() == '.')
          Position+=1;
				// Positive tracking keeps the trigger point after text inserted exactly at it; the
				// final true asks the broker to track the caret.
				this.Session=this.Broker.TriggerCompletion(this.View, View.TextSnapshot.CreateTrackingPoint(Position.Position,PointTrackingMode.Positive),true);
				if (this.Session != null)
				{
					// Both handlers null the field, which keeps IsSessionActive and the null
					// checks in HandleCommand in step with the broker.
					this.Session.Committed+=this.OnCommit;
					this.Session.Dismissed+=this.OnDismiss;
				}
			}
		}

		private void OnDismiss(Object sender, EventArgs e)
		{
			this.Session=null;
		}

		private void OnCommit(Object sender, EventArgs e)
		{
			this.Session=null;
		}

		protected override VSDPCommand[] AcceptedCommands()
		{
			return new VSDPCommand[]{
																VSConstants.VSStd2KCmdID.COMPLETEWORD,
																VSConstants.VSStd2KCmdID.AUTOCOMPLETE,
																VSConstants.VSStd2KCmdID.RETURN,
																VSConstants.VSStd2KCmdID.TAB,
																VSConstants.VSStd2KCmdID.TYPECHAR,
                                VSConstants.VSStd2KCmdID.BACKSPACE,
                                VSConstants.VSStd2KCmdID.DELETE
															};
		}
	}
}
