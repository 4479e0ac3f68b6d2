using System;

namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// Enum used to identify the type of token.
    /// </summary>
    [Flags]
    public enum TokenType : ushort
    {
        /// <summary>
        /// No token.
        /// </summary>
        None = 0,
        /// <summary>
        /// Keyword token.
        /// </summary>
        Keyword = 1 << 0,
        /// <summary>
        /// Symbol token.
        /// </summary>
        Symbol = 1 << 1,
        /// <summary>
        /// A modifier token.
        /// </summary>
        Modifier = 1 << 2,
        /// <summary>
        /// Identifier token.
        /// </summary>
        Identifier = 1 << 3,
        /// <summary>
        /// Literal string token.
        /// </summary>
        StringLiteral = 1 << 4,
        /// <summary>
        /// Literal character token.
        /// </summary>
        CharacterLiteral = 1 << 5,
        /// <summary>
        /// Numeric literal token.
        /// </summary>
        Number = 1 << 6,
        /// <summary>
        /// Comment literal token.
        /// </summary>
        Comment = 1 << 7,
        /// <summary>
        /// End of file.
        /// </summary>
        EndOfFile = 1 << 8,
        /// <summary>
        /// All token.
        /// </summary>
        All = 0x1ff
    }
}
