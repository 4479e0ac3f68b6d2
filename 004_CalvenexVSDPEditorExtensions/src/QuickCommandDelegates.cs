/*
 * Callback signatures for a quick command: one returns autocomplete strings, the other takes an
 * argument string.
 */
using System.Windows.Forms;

namespace Calvenex.VSDP.EditorExtensions
{
	public delegate AutoCompleteStringCollection GenerateAutoCompleteCallback(QuickCommand Command);

	public delegate void QuickCommandExecutedCallback(QuickCommand Command, string Arguments);
}
