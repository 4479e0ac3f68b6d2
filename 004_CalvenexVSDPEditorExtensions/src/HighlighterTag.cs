/*
 * Exports a text marker tag whose every instance uses the "HighlightedWord" marker format.
 */
namespace Calvenex.VSDP.EditorExtensions
{
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Text.Tagging;

    [Export(typeof(TextMarkerTag))]
    public class HighlighterTag : TextMarkerTag
    {
        public HighlighterTag() : base("HighlightedWord") { }
    }
}
