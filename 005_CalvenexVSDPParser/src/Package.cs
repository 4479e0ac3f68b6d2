/*
 * A node in a package tree: it keeps a name, a parent package and its own symbol table, and
 * reports whether a given module lies inside it, directly or at any depth.
 */
namespace Calvenex.VSDP.Parser
{
	public class Package : ISymbolContainer, ISymbol
	{
		private string _Name;
		private Package _Parent;

		public string Name
		{
			get { return _Name; }
		}

		public Package Parent
		{
			get { return _Parent; }
		}

		public SymbolTable Symbols
		{
			get { return _Symbols; }
		}

		private SymbolTable _Symbols = new SymbolTable();

		public Package ( string Name, Package Parent )
		{
			_Name = Name;
			_Parent = Parent;
		}

		public string GetName()
		{
			return _Name;
		}

		ISymbolContainer ISymbol.Parent 
		{
			get
			{
				return Parent;
			}
		}

		/// <summary>
		/// Compares each symbol to the module by reference, since the object casts skip any ==
		/// overload; with CheckChildPackages it recurses depth-first into child packages and stops
		/// at the first match.
		/// </summary>
		public bool ContainsModule( Module Module, bool CheckChildPackages )
		{
			foreach(ISymbol Symbol in Symbols.GetAllSymbols())
			{
				if((object)Symbol == (object)Module)
					return true;
				if(CheckChildPackages)
				{
					var ChildPackage = Symbol as Package;
					if(ChildPackage != null && ChildPackage.ContainsModule(Module, CheckChildPackages))
						return true;
				}
			}
			return false;
		}
	}
}
