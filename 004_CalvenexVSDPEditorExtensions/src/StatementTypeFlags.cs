using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
    /// <summary>
    /// StatementType values as bits, so a set of statement kinds can be tested in one mask: each
    /// flag is 1 shifted left by its StatementType.
    /// </summary>
    [System.Flags]
    public enum StatementTypeFlags
    {
        None = 0,
        VariableDeclaration = 1 << StatementType.Variable,
        MethodDeclaration = 1 << StatementType.Method,
        TypeDeclaration = 1 << StatementType.Type
    }
}
