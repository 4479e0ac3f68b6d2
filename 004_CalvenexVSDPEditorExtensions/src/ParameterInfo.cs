/*
 * Holds one parameter of an IntelliSense signature as fixed data: its documentation text, its
 * name, the owning signature and the span where it sits in the signature text. The constructor
 * sets all of them.
 */
using System;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PackageUtils;

namespace Calvenex.VSDP.EditorExtensions
{
    public class ParameterInfo : IParameter
    {
        public ParameterInfo(string Documentation, Span Span, string Name, ISignature Signature)
        {
            this.Documentation = Documentation;
            // The given span becomes Locus, which IParameter defines as the parameter's position
            // within the signature's content.
            this.Locus = Span;
            this.Name = Name;
            this.Signature = Signature;
        }

        public string Documentation
        {
            get;
            private set;
        }

        public Span Locus
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public Span PrettyPrintedLocus
        {
            get;
            private set;
        }

        public ISignature Signature
        {
            get;
            private set;
        }
    }
}
