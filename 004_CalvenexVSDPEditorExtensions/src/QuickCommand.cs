/*
 * Holds one quick command: the name typed to pick it, a description shown beside it, the callback
 * that runs it, and an optional generator of argument completions.
 */
namespace Calvenex.VSDP.EditorExtensions
{
    public class QuickCommand
    {
        public readonly QuickCommandExecutedCallback Callback;
        public readonly GenerateAutoCompleteCallback AutoCompleteGenerator;
        public readonly string CommandName;
        public readonly string Description;

        public QuickCommand(QuickCommandExecutedCallback Callback, GenerateAutoCompleteCallback AutoCompleteGenerator, string CommandName, string Description)
        {
            this.Callback = Callback;
            this.CommandName = CommandName;
            this.AutoCompleteGenerator = AutoCompleteGenerator;
            this.Description = Description;
        }
    }
}
