/*
 * A named placeholder symbol that is also a container. It owns an UnknownSymbolTable created with
 * itself as owner and exposes it through Symbols.
 */
namespace Calvenex.VSDP.Parser
{
	public class UnknownSymbol : ISymbol, ISymbolContainer
	{
		string _Name;
		ISymbolContainer _Parent;
		UnknownSymbolTable _Symbols;

		public UnknownSymbol(string Name, ISymbolContainer Parent)
		{
			this._Name = Name;
			this._Parent = Parent;
			this._Symbols = new UnknownSymbolTable(this);
		}
		
		public string GetName()
		{
			return this._Name;
		}

		public ISymbolContainer Parent
		{
			get { return this._Parent; }
		}

		public SymbolTable Symbols
		{
			get { return this._Symbols; }
		}
	}
}
