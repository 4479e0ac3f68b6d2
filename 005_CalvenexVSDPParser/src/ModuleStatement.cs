/*
 * Represents a parsed module declaration: it stores the module name given at construction, reports
 * the Module statement type, and prints as "module " followed by that name.
 */
using System;

namespace Calvenex.VSDP.Parser
{
    [Serializable]
    public class ModuleStatement : BasicStatement
    {
        private string _Module;

        public string Module
        {
            get
            {
                return _Module;
            }
        }

        private ModuleStatement()
            : base()
        {
        }

        public ModuleStatement(string ModuleName, IScope Owner, TokenStreamSegment Tokens)
            : base(Owner, Tokens)
        {
            _Module = ModuleName;
        }

        public override StatementType StatementType
        {
            get
            {
                return StatementType.Module;
            }
        }

        public override string ToString()
        {
            return "module " + Module;
        }

    }
}
