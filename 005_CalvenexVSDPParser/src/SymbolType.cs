namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// Enum used to identify the type of a symbol.
    /// </summary>
    public enum SymbolType
    {
        /// <summary>
        /// No symbol.
        /// </summary>
        None,
        /// <summary>
        /// A keyword.
        /// </summary>
        Keyword,
        /// <summary>
        /// "/".
        /// </summary>
        Divide,
        /// <summary>
        /// "/=".
        /// </summary>
        DivideEquals,
        /// <summary>
        /// ".".
        /// </summary>
        Dot,
        /// <summary>
        /// "..".
        /// </summary>
        DoubleDot,
        /// <summary>
        /// "...".
        /// </summary>
        TripleDot,
        /// <summary>
        /// "&".
        /// </summary>
        And,
        /// <summary>
        /// "&=".
        /// </summary>
        AndEquals,
        /// <summary>
        /// "&&".
        /// </summary>
        AndAnd,
        /// <summary>
        /// "|".
        /// </summary>
        Or,
        /// <summary>
        /// "|=".
        /// </summary>
        OrEquals,
        /// <summary>
        /// "||".
        /// </summary>
        OrOr,
        /// <summary>
        /// "-".
        /// </summary>
        Minus,
        /// <summary>
        /// "-=".
        /// </summary>
        MinusEquals,
        /// <summary>
        /// "--".
        /// </summary>
        MinusMinus,
        /// <summary>
        /// "<".
        /// </summary>
        LessThan,
        /// <summary>
        /// "<=".
        /// </summary>
        LessThanEqualTo,
        /// <summary>
        /// "<<".
        /// </summary>
        ShiftLeft,
        /// <summary>
        /// "<<=".
        /// </summary>
        ShiftLeftEquals,
        /// <summary>
        /// "<>".
        /// </summary>
        LessThanGreater,
        /// <summary>
        /// "<>=".
        /// </summary>
        LessThanGreaterEquals,
        /// <summary>
        /// ">".
        /// </summary>
        GreaterThan,
        /// <summary>
        /// ">=".
        /// </summary>
        GreaterThanEquals,
        /// <summary>
        /// ">>".
        /// </summary>
        ShiftRight,
        /// <summary>
        /// ">>=".
        /// </summary>
        ShiftRightEquals,
        /// <summary>
        /// ">>>".
        /// </summary>
        UnsignedShiftRight,
        /// <summary>
        /// ">>>=".
        /// </summary>
        UnsignedShiftRightEquals,
        /// <summary>
        /// "!".
        /// </summary>
        Not,
        /// <summary>
        /// "!!".
        /// </summary>
        Template,
        /// <summary>
        /// "!=".
        /// </summary>
        NotEqual,
        /// <summary>
        /// "!<>".
        /// </summary>
        NotLessThanGreater,
        /// <summary>
        /// "!<>=".
        /// </summary>
        NotLessThanGreaterEquals,
        /// <summary>
        /// "!<".
        /// </summary>
        NotLessThan,
        /// <summary>
        /// "!<=".
        /// </summary>
        NotLessThanEquals,
        /// <summary>
        /// "!>".
        /// </summary>
        NotGreaterThan,
        /// <summary>
        /// "!>=".
        /// </summary>
        NotGreaterThanEquals,
        /// <summary>
        /// "(".
        /// </summary>
        ParenOpen,
        /// <summary>
        /// ")".
        /// </summary>
        ParenClose,
        /// <summary>
        /// "[".
        /// </summary>
        SquareOpen,
        /// <summary>
        /// "]".
        /// </summary>
        SquareClose,
        /// <summary>
        /// "{".
        /// </summary>
        CurlyOpen,
        /// <summary>
        /// "}".
        /// </summary>
        CurlyClose,
        /// <summary>
        /// "?".
        /// </summary>
        Question,
        /// <summary>
        /// ",".
        /// </summary>
        Comma,
        /// <summary>
        /// ";".
        /// </summary>
        SemiColon,
        /// <summary>
        /// ":".
        /// </summary>
        Colon,
        /// <summary>
        /// "$".
        /// </summary>
        Dollar,
        /// <summary>
        /// "=".
        /// </summary>
        Equals,
        /// <summary>
        /// "==".
        /// </summary>
        DoubleEquals,
        /// <summary>
        /// "*".
        /// </summary>
        Star,
        /// <summary>
        /// "*=".
        /// </summary>
        StarEquals,
        /// <summary>
        /// "%".
        /// </summary>
        Mod,
        /// <summary>
        /// "%=".
        /// </summary>
        ModEquals,
        /// <summary>
        /// "^".
        /// </summary>
        Xor,
        /// <summary>
        /// "^=".
        /// </summary>
        XorEquals,
        /// <summary>
        /// "~".
        /// </summary>
        Concat,
        /// <summary>
        /// "~=".
        /// </summary>
        ConcatEquals,
        /// <summary>
        /// "@".
        /// </summary>
        At
    }
}
