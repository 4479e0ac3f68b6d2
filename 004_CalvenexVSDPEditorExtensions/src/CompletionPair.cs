/*
 * Pairs an editor completion entry with the parsed symbol it was built from, so lists of pairs can
 * be sorted through IComparable by symbol name.
 */
namespace Calvenex.VSDP.EditorExtensions
{
    using System;
    using Microsoft.VisualStudio.Language.Intellisense;
    using Calvenex.VSDP.Parser;

    internal class CompletionPair : IComparable
    {
        public readonly Completion Completion;
        public readonly ISymbol Statement;

        public CompletionPair(Completion Completion, ISymbol Statement)
        {
            this.Completion = Completion;
            this.Statement = Statement;
        }

        int IComparable.CompareTo(object obj)
        {
            // Culture-sensitive string order by name; obj must be another CompletionPair.
            return this.Statement.GetName().CompareTo(((CompletionPair)obj).Statement.GetName());
        }
    }
}
