namespace Calvenex.VSDP.EditorExtensions
{
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Tagging;
    using Calvenex.VSDP.Parser;
    
    /// <summary>
    /// Tag that links a span of text to its parsed statement and scope.
    /// </summary>
    [Export(typeof(ITag))]
    public partial class ParsedTokenTag : ITag
    {
        private IStatement _Statement;
        public IStatement Statement { get { return _Statement; } }

        private IScope _Scope;
        public IScope Scope { get { return _Scope; } }

        /// <summary>
        /// This is a public field, unlike the read-only statement and scope, so code that holds the
        /// tag can change it.
        /// </summary>
        public TokenType TokenType;


        /// <summary>
        /// Statement and scope are stored as given, with no null check.
        /// </summary>
        public ParsedTokenTag(IStatement Statement, IScope Scope, bool IsStatement)
        {
            _Statement = Statement;
            _Scope = Scope;
            RelatedToken = Statement;
            this.IsStatement = IsStatement;
            BeginScope = Scope;

            // A true IsStatement makes the tag a statement token, and false makes it a scope.
            TokenType = IsStatement ? TokenType.Statement : TokenType.Scope;     
        }

    }    
}
