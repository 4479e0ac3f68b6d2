/*
 * Adds index-based token access to the partial ITokenStream interface.
 */
namespace Calvenex.VSDP.Parser
{
	public partial interface ITokenStream
	{
		Token this[int index] { get; }
	}
}
