/*
 * Represents a parsed if statement that keeps its condition as a separate statement and always
 * reports StatementType.If.
 */
using System;
using VSDP.Common;

namespace Calvenex.VSDP.Parser
{
    [Serializable]
    public class IfStatement : BasicStatement
    {
        private IStatement _Condition;

        private IfStatement()
        {
        }

        public IfStatement(IStatement Condition, TokenStreamSegment Tokens, IScope Owner)
            : base(Owner, Tokens)
        {
            _Condition = Condition;
        }

        public IStatement Condition { get { return _Condition; } }
        public override StatementType StatementType
        {
            get { return StatementType.If; }
        }

        public override string ToString()
        {
            // String concatenation turns a null condition into an empty string, so the result is
            // then just "if ".
            return "if " + _Condition;
        }
    }
}
