using System;

namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// Represents a reference.
    /// </summary>
    [Serializable]
    public class Reference
    {
        /// <summary>
        /// The span of the reference.
        /// </summary>
        public readonly PackageUtils.ScopeSpan Span;
        /// <summary>
        /// The type of reference use used in.
        /// </summary>
        public readonly ReferenceType ReferenceType;

        /// <summary>
        /// Constructs a new Reference object.
        /// </summary>
        /// <param name="Span">The span of the reference.</param>
        /// <param name="ReferenceType">The type of reference to declare it as.</param>
        public Reference(PackageUtils.ScopeSpan Span, ReferenceType ReferenceType)
        {
            // A null span is rejected here, so Identifier and Evaluate need no null check on Span.
            if (Span == null)
                throw new ArgumentNullException("Span");
            this.ReferenceType = ReferenceType;
            this.Span = Span;
        }

        /// <summary>
        /// Gets the identifier that this reference utilizes.
        /// </summary>
        public string Identifier
        {
            get
            {
                // For an empty span, a null full text gives null and any other text gives "".
                if (Span.Length == 0)
                {
                    if (Span.GetFullText() == null)
                        return null;
                    return "";
                }
                return RemoveComments(Span.GetText());
            }
        }

        private string RemoveComments(string Text)
        {
            return Text;
        }

        /// <summary>
        /// Casts the a Reference object back to a string, implicitly.  Intended for when a Reference is by this class for those
        /// who cannot utilize its full potential.
        /// </summary>
        /// <param name="reference">The reference to cast to a string.</param>
        /// <returns>A string representing the identifier within this reference or null if the given object is null.</returns>
        public static implicit operator string(Reference reference)
        {
            if (reference == null)
                return null;
            return reference.Identifier;
        }

        /// <summary>
        /// Casts the a Reference object back to its underlying scope span, implicitly.  Intended for when a Reference is by this class for those
        /// who cannot utilize its full potential.
        /// </summary>
        /// <param name="reference">The reference to cast to a span.</param>
        /// <returns>A ScopeSpan representing the span within this reference or null if the given object is null.</returns>
        public static implicit operator PackageUtils.ScopeSpan(Reference reference)
        {
            if (reference == null)
                return null;
            return reference.Span;
        }

        /// <summary>
        /// Evaluates the symbol referenced by this object.
        /// </summary>
        /// <param name="Module">The module that this reference is defined within.</param>
        /// <returns>The symbol evaluated by the reference, or null if the name was invalid.  May return an UnknownSymbol object.</returns>
        public ISymbol Evaluate(Module Module)
        {
            // Resolves from the innermost scope at the reference start. A null or UnknownSymbol
            // result is reported to ParsingErrorNotifier and still returned.
            IScope scope = Module.GetScopeAtPoint(Span.Start);
            string qualifiedName = ParseHelper.GetQualifiedName(Module, Span.Start, false);
            if (String.IsNullOrWhiteSpace(qualifiedName))
            {
                ParsingErrorNotifier.NotifyError(Module, Span, "Unable to get qualified name for reference.");
                return null;
            }
            ISymbol result = Evaluator.EvaluateQualifiedName(qualifiedName, scope);
            if (result == null || result is UnknownSymbol)
                ParsingErrorNotifier.NotifyError(Module, Span, "Unable to evaluate reference '" + qualifiedName + "'.");
            return result;
        }
    }
}
