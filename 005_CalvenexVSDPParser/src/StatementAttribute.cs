using System;

namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// Represents a structure contain attributes for a statement
    /// </summary>
    [Serializable]
    public struct StatementAttribute
    {
        /// <summary>
        /// The parameter, if any, specified to this attribute.
        /// </summary>
        public readonly string Parameter;

        /// <summary>
        /// The modifier this attribute represents.
        /// </summary>
        public readonly Modifier Modifier;

        /// <summary>
        /// Constructs a new StatementAttribute object.
        /// </summary>
        /// <param name="Parameter">The parameter to specify with this structure.</param>
        /// <param name="Modifier">The modifier to specify with this structure.</param>
        public StatementAttribute(string Parameter, Modifier Modifier)
        {
            this.Parameter = Parameter;
            this.Modifier = Modifier;
        }

        /// <summary>
        /// Converts the modifier to a string.
        /// </summary>
        /// <returns>A string representing this structure.</returns>
        public override string ToString()
        {
            // Example: Modifier value X with Parameter "p" gives "X(p)". A null Parameter omits
            // the parentheses, while an empty one still shows "X()".
            if (this.Parameter != null)
                return this.Modifier.ToString() + "(" + this.Parameter + ")";
            return this.Modifier.ToString();
        }
    }
}
