/*
 * A statement with no content that keeps the scope and token segment given to the base statement
 * and reports StatementType.Empty.
 */
using System;

namespace Calvenex.VSDP.Parser {

    [Serializable]
    public class EmptyStatement : BasicStatement {

        protected EmptyStatement() : base() {
        }

        public EmptyStatement(IScope Scope, TokenStreamSegment Tokens ) : base(Scope, Tokens) {

        }

        public override StatementType StatementType => StatementType.Empty;

        public override string ToString() {
            return "Empty Statement";
        }
    }
}
