/*
 * Triggers quick info when the mouse hovers over text in one of the subject buffers. The hover
 * position in the view is mapped down to the first subject buffer, and a session is started
 * through the provider's broker only when none is already active for the view. Detach unhooks the
 * hover handler and removes the controller from the view's properties.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;


namespace Calvenex.VSDP.EditorExtensions
{
	public class QuickInfoController  : IIntellisenseController
	{
		ITextView View;
		IList<ITextBuffer> Buffers;
		QuickInfoControllerProvider Provider;
		IQuickInfoSession Session;

		public QuickInfoController(ITextView textView, IList<ITextBuffer> subjectBuffers, QuickInfoControllerProvider quickInfoControllerProvider)
		{
			View = textView;
			Buffers = subjectBuffers;
			Provider = quickInfoControllerProvider;

			View.MouseHover += new EventHandler<Microsoft.VisualStudio.Text.Editor.MouseHoverEventArgs>(View_MouseHover);
		}

		private void View_MouseHover(object sender, Microsoft.VisualStudio.Text.Editor.MouseHoverEventArgs e)
		{
			// find the mouse position by mapping down to the subject buffer
			SnapshotPoint? pot = View.BufferGraph.MapDownToFirstMatch(new SnapshotPoint(View.TextSnapshot, e.Position), PointTrackingMode.Positive, c => Buffers.Contains(c.TextBuffer), PositionAffinity.Predecessor);

			if (!pot.HasValue)
				return;

			// Positive tracking keeps the hover location attached to the text as the snapshot
			// changes.
			var pos = pot.Value.Snapshot.CreateTrackingPoint(pot.Value.Position, PointTrackingMode.Positive);

			if (!Provider.Broker.IsQuickInfoActive(View))
				Session = Provider.Broker.TriggerQuickInfo(View, pos, true);
		}

		#region IIntellisenseController Members

		/// <summary>
		/// No per-buffer setup is done here, because each hover is checked against Buffers.
		/// </summary>
		public void ConnectSubjectBuffer(ITextBuffer subjectBuffer)
		{
		}

		/// <summary>
		/// The hover handler is removed, and the view is given a new controller if it asks again.
		/// </summary>
		public void Detach(ITextView textView)
		{
			if (View == textView)
			{
				View.MouseHover -= View_MouseHover;
				View.Properties.RemoveProperty(typeof(QuickInfoController));
			}
		}

		public void DisconnectSubjectBuffer(ITextBuffer subjectBuffer)
		{
		}

		#endregion
	}
}
