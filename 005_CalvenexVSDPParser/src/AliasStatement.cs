using System;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// An alias statement.
    /// </summary>
    [Serializable]
    public class AliasStatement : BasicStatement
    {
        /// <summary>
        /// _Renamed is the declared new name and _Original points at the aliased symbol. Both are
        /// fixed at construction.
        /// </summary>
        private Reference _Renamed, _Original;

        /// <summary>
        /// Parameterless constructor, which leaves both references null.
        /// </summary>
        private AliasStatement()
        {

        }
        /// <summary>
        /// Creates a new AliasStatement object.
        /// </summary>
        /// <param name="Owner">The scope containing this alias.</param>
        /// <param name="Tokens">The tokens forming this alias plus all tokens proceeding it</param>
        public AliasStatement(ScopeSpan RenamedSpan, ScopeSpan OriginalSpan, IScope Owner, TokenStreamSegment Tokens)
            : base(Owner, Tokens) 
        {
            _Renamed = new Reference(RenamedSpan, ReferenceType.Declaration);
            _Original = new Reference(OriginalSpan, ReferenceType.Reference);
        }

        /// <summary>
        /// Gets an alias reference referring to the renamed type's identifier.
        /// </summary>
        public Reference Renamed { get { return _Renamed; } }

        /// <summary>
        /// Gets an alias reference referring to original type.
        /// </summary>
        public Reference Original { get { return _Original; } }

        public override StatementType StatementType
        {
            get
            {
                return StatementType.Alias;
            }
        }
        public override string ToString()
        {
            // Relies on the implicit Reference-to-string conversion, so a reference with no text
            // shows as empty.
            return "alias " + (string)_Original + " to " + (string)_Renamed;
        }
    }
}
