/*
 * Gives a tag the parsed statement it covers and, for a tag that opens a scope, that scope; with
 * no scope set, the tag counts as ending one.
 */
using Microsoft.VisualStudio.Text.Tagging;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
    public partial class ParsedTokenTag : ITag
    {
        public IStatement RelatedToken { get; set; }
        public bool IsStatement { get; set; }

        public bool IsEndScope
        {
            get
            {
                return BeginScope == null;
            }
        }

        public IScope BeginScope
        {
            get;
            set;
        }
    }
}
