/*
 * Two-valued kind that marks a token as a statement or a scope.
 */
namespace Calvenex.VSDP.EditorExtensions
{
	public enum TokenType
	{
		Statement = 0,
		Scope = 1
	}
}
