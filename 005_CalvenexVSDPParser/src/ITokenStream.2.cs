namespace Calvenex.VSDP.Parser
{
	/// <summary>
	/// Indexes are relative to the collection; Position is a cursor within it.
	/// </summary>
	public interface ITokenStream
	{
		int Count { get; }
		int Position { get; set; }
		Token this[int index] { get; }
	}
}
