/*
 * Maps names to symbols under a lock on the dictionary itself, and a later add with the same name
 * replaces the earlier symbol; the derived table creates an UnknownSymbol for any name it has not
 * seen.
 */
using System.Collections.Generic;
using System.Linq;

namespace Calvenex.VSDP.Parser {
    public class SymbolTable {
        private Dictionary<string, ISymbol> Symbols = new Dictionary<string, ISymbol>();

        /// <summary>
        /// Null or whitespace names return null before any lookup, and names are compared
        /// case-sensitively with the default string comparer.
        /// </summary>
        public virtual ISymbol GetSymbol(string SymbolName) {
            lock ( Symbols ) {
                if ( string.IsNullOrWhiteSpace(SymbolName) )
                    return null;
                if ( !Symbols.TryGetValue(SymbolName, out ISymbol Symbol) )
                    return null;
                return Symbol;
            }
        }

        internal void Clear() {
            lock(Symbols) {
                Symbols.Clear();
            }
        }

        /// <summary>
        /// Returns true when an existing symbol of the same name was replaced, and false when the
        /// name was new.
        /// </summary>
        public bool AddSymbol(ISymbol Symbol) {
            lock(Symbols) {
                string SymbolName = Symbol.GetName();
                if ( Symbols.ContainsKey(SymbolName) ) {
                    Symbols[SymbolName] = Symbol;
                    return true;
                }
                Symbols.Add(SymbolName, Symbol);
                return false;
            }
        }

        /// <summary>
        /// Returns an array copy so that callers can iterate after the lock is released.
        /// </summary>
        public IEnumerable<ISymbol> GetAllSymbols() {
            lock ( Symbols )
                return Symbols.Values.ToArray();
        }

        public bool RemoveSymbol(ISymbol Symbol) {
            lock ( Symbols ) {
                string SymbolName = Symbol.GetName();
                return Symbols.Remove(SymbolName);
            }
        }
    }

    public class UnknownSymbolTable : SymbolTable {
        private ISymbolContainer Parent;

        public UnknownSymbolTable(ISymbolContainer Parent) {
            this.Parent = Parent;
        }

        /// <summary>
        /// Never returns null for a name the base table lacks: it creates an UnknownSymbol under
        /// Parent and stores it, so later lookups of that name get the same object.
        /// </summary>
        public override ISymbol GetSymbol(string SymbolName) {
            ISymbol Symbol = base.GetSymbol(SymbolName);
            if ( Symbol == null ) {
                Symbol = new UnknownSymbol(SymbolName, Parent);
                AddSymbol(Symbol);
            }
            return Symbol;
        }
    }
}
