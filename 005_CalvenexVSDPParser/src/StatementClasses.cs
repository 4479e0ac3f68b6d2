/*
 * Provides the common base for parsed statements and two concrete kinds. BasicStatement keeps the
 * owning scope, the token segment, the references found and the attributes. It derives its span
 * from the tokens and its modifier flags from the attributes, and it parses its documentation text
 * lazily on first use. Each subclass reports a fixed StatementType, which GetName uses to cast and
 * read the matching name. MethodDeclarationStatement adds name and return-type references,
 * parameters and optional template parameters, and formats them in ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VSDP.Common;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
    [Serializable]
    public abstract class BasicStatement : IStatement, IDocumented, ISymbol, IReferences
    {
        protected BasicStatement()
        { }

        /// <summary>
        /// Starts with an empty reference list and no attributes; attributes are assigned later
        /// through the internal setter.
        /// </summary>
        protected BasicStatement(IScope Owner, TokenStreamSegment Tokens)
        {
            if (References == null)
                References = new List<Reference>();
            this._Scope = Owner;
            this._Tokens = Tokens;
            References = new List<Reference>();
            Attributes = new StatementAttribute[0];
        }

        IList<Reference> _References = new List<Reference>();
        /// <summary>
        /// List of all instances in this statement where an outside object is referenced.
        /// </summary>
        public IList<Reference> References 
        {
            get { return _References; }
            set { _References = value; }
        }

        private IScope _Scope;
        /// <summary>
        /// The scoping statement where the statement is located.
        /// </summary>
        public IScope Scope 
        {
            get { return _Scope; }
            internal set 
            { 
                _Scope = value; 
            }
        }

        public ScopeSpan Span 
        {
            // Computed by the token segment on each read rather than stored.
            get { return _Tokens.GetFullSpan(); }
        }

        private TokenStreamSegment _Tokens;
        public TokenStreamSegment Tokens 
        {
            get { return _Tokens; }
        }

        public abstract StatementType StatementType { get;}

        public StatementAttribute[] Attributes { get; internal set; }

        /// <summary>
        /// ORs together the Modifier of every attribute, so flags from several attributes combine;
        /// with no attributes the result is Modifier.None.
        /// </summary>
        public Modifier Modifiers
        {
            get
            {
                Modifier Ret = Modifier.None;
                for (int x = 0; x < Attributes.Length; x++)
                    Ret |= Attributes[x].Modifier;
                return Ret;
            }
        }

        /// <summary>
        /// Only the raw text is serialized. The parsed tree and the loaded flag are NonSerialized,
        /// so after deserialization the flag reads false and the text is parsed again on first
        /// access.
        /// </summary>
        private string _DocumentationText;
        [NonSerialized]
        private Documentation _Documentation;
        [NonSerialized]
        private bool _IsDocumentationLoaded = false;

        /// <summary>
        /// Forces the lazy parse; it gives false when the text is blank or the parse returned null.
        /// </summary>
        public bool HasDocumentation
        {
            get
            {
                if (!IsDocumentationLoaded)
                    LoadDocumentation();
                return Documentation != null;
            }
        }

        public virtual string DocumentationText
        {
            get { return _DocumentationText; }
            private set { _DocumentationText = value; }
        }

        public virtual Documentation Documentation
        {
            get
            {
                if (!IsDocumentationLoaded)
                    LoadDocumentation();
                return _Documentation;
            }
        }

        /// <summary>
        /// Virtual, so a subclass can keep its loaded state elsewhere; the getters and
        /// LoadDocumentation go through it, while SetDocText writes the field directly.
        /// </summary>
        protected virtual bool IsDocumentationLoaded
        {
            get { return _IsDocumentationLoaded; }
            set { _IsDocumentationLoaded = value; }
        }

        ISymbolContainer ISymbol.Parent
        {
            get { return Scope; }
        }

        /// <summary>
        /// Marks the text as loaded before parsing, so blank text is not checked again on every
        /// access. Documentation.Parse resolves to the type's static method because the property of
        /// the same name has that type.
        /// </summary>
        protected virtual void LoadDocumentation()
        {
            IsDocumentationLoaded = true;
            if (string.IsNullOrWhiteSpace(DocumentationText))
                return;
            _Documentation = Documentation.Parse(DocumentationText);
        }

        /// <summary>
        /// Replaces the text and parses it straight away instead of waiting for the next access.
        /// </summary>
        internal void SetDocText(string Text)
        {
            _DocumentationText = Text;
            _IsDocumentationLoaded = false;
            LoadDocumentation();
        }

        public abstract override string ToString();

        /// <summary>
        /// Yields by index over the live list, so a reference added during enumeration is still
        /// returned once its index is reached.
        /// </summary>
        public IEnumerable<Reference> GetReferences()
        {
            for (int x = 0; x < References.Count; x++)
                yield return References[x];
        }

        public void AddReference(Reference Reference)
        {
            References.Add(Reference);
        }

        /// <summary>
        /// Casts this to the subclass that matches StatementType. Kinds that declare nothing named
        /// return null, and an unlisted kind throws ArgumentException.
        /// </summary>
        public string GetName()
        {
            switch (StatementType)
            {
                case StatementType.Expression:
                case StatementType.Module:
                case StatementType.If:
                case StatementType.Assembly:
                case StatementType.Empty:
                    return null;
                case StatementType.Import:
                    return ((ImportStatement)this).ModuleImported.Identifier;
                case StatementType.Alias:
                    return ((AliasStatement)this).Renamed;
                case StatementType.Method:
                    return ((MethodDeclarationStatement)this).Name;
                case StatementType.Type:
                    return ((TypeDeclarationStatement)this).TypeName;
                case StatementType.Variable:
                    var Variable = (VariableDeclarationStatement)this;
                    // A variable with no name identifier falls back to its type's identifier.
                    if (string.IsNullOrWhiteSpace(Variable.Name.Identifier))
                        return Variable.Type.Identifier;
                    return ((VariableDeclarationStatement)this).Name;
                default:
                    throw new ArgumentException();
            }
        }
    }

    [Serializable]
    public class AssemblyStatement : BasicStatement
    {
        public override StatementType StatementType 
        { 
            get { return StatementType.Assembly; } 
        }

        public override string ToString()
        {
            return "Assembly Block";
        }

        /// <summary>
        /// Only code inside the class can create an instance without an owner or tokens; everyone
        /// else goes through the public constructor.
        /// </summary>
        private AssemblyStatement()
        { }

        public AssemblyStatement(IScope Owner, TokenStreamSegment Tokens)
            : base(Owner, Tokens)
        {

        }
    }

    [Serializable]
    public class MethodDeclarationStatement : BasicStatement, ITemplated
    {
        /// <summary>
        /// A method counts as templated exactly when a non-null TemplateParameters was passed in.
        /// </summary>
        public bool IsTemplate { get { return _TemplateParams != null; } }
        private TemplateParameters _TemplateParams;
        public TemplateParameters TemplateParameters { get { return _TemplateParams; } }

        private MethodDeclarationStatement()
        { }

        public MethodDeclarationStatement(ScopeSpan NameSpan, ScopeSpan ReturnTypeSpan, IScope Owner, Parameter[] Parameters, TemplateParameters TemplateParameters, TokenStreamSegment Tokens)
            : base(Owner, Tokens)
        {
            // Null parameters are rejected, so a method without any must pass an empty array.
            if (Parameters == null)
                throw new ArgumentNullException("Parameters");
            _Modifiers = Modifiers;
            // The name is recorded as a declaration and the return type as a reference; ReturnType
            // stays null when no return type span is given.
            _Name = new Reference(NameSpan, ReferenceType.Declaration);
            if (ReturnTypeSpan != null)
                _ReturnType = new Reference(ReturnTypeSpan, ReferenceType.Reference);
            else
                _ReturnType = null;
            _Parameters = Parameters;
            _TemplateParams = TemplateParameters;
        }

        public override StatementType StatementType
        {
            get { return StatementType.Method; }
        }

        private Reference _Name;
        public Reference Name { get { return _Name; } }

        private Reference _ReturnType;
        public Reference ReturnType { get { return _ReturnType; } }

        private Parameter[] _Parameters;
        /// <summary>
        /// Wraps the array without copying, so callers cannot change it through this view;
        /// GetParametersInternal hands out the array itself.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<Parameter> GetParameters()
        { return new System.Collections.ObjectModel.ReadOnlyCollection<Parameter>(_Parameters); }
        internal Parameter[] GetParametersInternal()
        { return _Parameters; }

        Modifier _Modifiers;

        public override string ToString()
        {
            string Parameters = ParametersToString(_Parameters);
            // Builds "<modifiers> function <name>", then "<...>" when templated, then "(<params>)
            // as <return type>"; a null ReturnType concatenates as empty text.
            string Base = Modifiers.ToReadableLowercaseString() + " function " + Name;
            if (IsTemplate)
                Base += "<" + ParametersToString(TemplateParameters.Parameters) + ">";
            Base += "(" + Parameters + ") as " + ReturnType;
            return Base;
        }

        private string ParametersToString(Parameter[] Params)
        {
            // Joins each parameter's ToString with ", "; an empty array gives an empty string.
            return string.Join<Parameter>(", ", Params);
        }
    }
}
