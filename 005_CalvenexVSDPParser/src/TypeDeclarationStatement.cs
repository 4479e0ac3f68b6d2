/*
 * Holds a parsed class-like declaration: its kind, its name, references to its base types and
 * optional template parameters. It also has helpers that walk inheritance. GetAllBases enumerates
 * every base transitively through GetBaseTypes. IsBaseOf resolves base names itself, through
 * Evaluator.EvaluateReference, in the scope of each inheritor. GetRootType climbs the scopes to
 * the outermost enclosing type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvenex.VSDP.Parser
{
    [Serializable]
    public class TypeDeclarationStatement : BasicStatement, ITemplated
    {
        private ObjectDeclarationType _DeclarationType;
        private Reference _TypeName;
        private Reference[] _BaseClasses;
        private TemplateParameters _TemplateParams;

        private TypeDeclarationStatement()
            : base()
        {
        }

        public TypeDeclarationStatement(PackageUtils.ScopeSpan TypeNameSpan, ObjectDeclarationType DeclarationType, PackageUtils.ScopeSpan[] BaseClassSpans, TemplateParameters TemplateParams, IScope Owner, TokenStreamSegment Tokens)
            : base(Owner, Tokens)
        {
            // Without a name span, TypeName stays null.
            _TypeName = TypeNameSpan == null ? null : new Reference(TypeNameSpan, ReferenceType.Declaration);
            _DeclarationType = DeclarationType;
            // A null or empty span array stores null rather than an empty array, so callers such
            // as IsBaseOf must test BaseClasses for null before iterating.
            if (BaseClassSpans != null && BaseClassSpans.Length > 0)
            {
                _BaseClasses = new Reference[BaseClassSpans.Length];
                for (int Idx = 0; Idx < BaseClassSpans.Length; Idx++)
                {
                    _BaseClasses[Idx] = new Reference(BaseClassSpans[Idx], ReferenceType.Reference);
                }
            }
            else
            {
                _BaseClasses = null;
            }
            _TemplateParams = TemplateParams;
        }

        public bool IsTemplate
        {
            get
            {
                // A type counts as a template exactly when a TemplateParameters object was
                // supplied, whatever it contains.
                return _TemplateParams != null;
            }
        }

        public TemplateParameters TemplateParameters
        {
            get
            {
                return _TemplateParams;
            }
        }

        public Reference[] BaseClasses
        {
            get
            {
                return _BaseClasses;
            }
        }
        public Reference TypeName
        {
            get
            {
                return _TypeName;
            }
        }

        public ObjectDeclarationType DeclarationType
        {
            get
            {
                return _DeclarationType;
            }
        }

        public override StatementType StatementType
        {
            get
            {
                return StatementType.Type;
            }
        }

        public override string ToString()
        {
            return Modifiers.ToReadableLowercaseString() + " " + DeclarationType.ToString().ToLower() + " " + (string)TypeName;
        }

        public IEnumerable<TypeDeclarationStatement> GetAllBases()
        {
            // Bases are yielded lazily and depth-first: each direct base is returned, then its own
            // bases, then the next direct base. The shared Included set yields each type once and
            // keeps cycles from recursing forever. For C with bases B then D, where B derives from
            // A, the order is B, A, D.
            return GetAllBasesInternal(this, new HashSet<TypeDeclarationStatement>());
        }

        private static IEnumerable<TypeDeclarationStatement> GetAllBasesInternal(TypeDeclarationStatement Type, HashSet<TypeDeclarationStatement> Included)
        {
            foreach (TypeDeclarationStatement Current in Type.GetBaseTypes())
            {
                if (!Included.Contains(Current))
                {
                    Included.Add(Current);
                    yield return Current;
                    foreach (TypeDeclarationStatement Sub in GetAllBasesInternal(Current, Included))
                    {
                        yield return Sub;
                    }
                }
            }
        }

        public bool IsAnonymousEnum()
        {
            return DeclarationType == ObjectDeclarationType.Enum && String.IsNullOrWhiteSpace((string)TypeName);
        }

        /// <summary>
        /// Returns true if this type equals Inheritor by name or is among its bases, comparing by
        /// name. Each type's bases are resolved in that type's scope, and every base is walked; a
        /// base that cannot be resolved is passed over.
        /// </summary>
        public bool IsBaseOf(TypeDeclarationStatement Inheritor)
        {
            HashSet<TypeDeclarationStatement> Seen = new HashSet<TypeDeclarationStatement>();
            Queue<TypeDeclarationStatement> Pending = new Queue<TypeDeclarationStatement>();
            TypeDeclarationStatement CurrentSubInheritor = Inheritor;
            string InheritedFromReference = (string)TypeName;
            if (InheritedFromReference == (string)Inheritor.TypeName)
            {
                return true;
            }
            while (CurrentSubInheritor != null && CurrentSubInheritor.BaseClasses != null)
            {
                // Each base reference is first compared by its written text, which needs no
                // resolution. Only names that do not match are resolved.
                foreach(string Referenced in CurrentSubInheritor.BaseClasses)
                {
                    if (Referenced == InheritedFromReference)
                    {
                        return true;
                    }
                    else if (!String.IsNullOrWhiteSpace(Referenced))
                    {
                        // The base name is resolved in the scope of the type that declares it, not
                        // in this type's scope.
                        var Evaled = Evaluator.EvaluateReference(Referenced, CurrentSubInheritor.Scope, null) as IStatement;
                        if (Evaled != null && Evaled.StatementType == StatementType.Type)
                        {
                            var EvaludateType = (TypeDeclarationStatement)Evaled;
                            if (!Seen.Contains(EvaludateType))
                            {
                                Seen.Add(EvaludateType);
                                if ((string)EvaludateType.TypeName == InheritedFromReference)
                                {
                                    return true;
                                }
                                // Each new resolved base with bases of its own is walked in
                                // turn, so a level with several bases continues from all of them.
                                if (EvaludateType.BaseClasses != null)
                                    Pending.Enqueue(EvaludateType);
                            }
                        }
                        else
                        {
                            // Next level not found; the remaining bases are still checked.
                            continue;
                        }
                    }
                }
                // No new base is left to walk. Seen keeps an already-seen chain from being walked
                // again.
                if (Pending.Count == 0)
                {
                    return false;
                }
                // Walking is breadth-first. For C : B and B : A, A.IsBaseOf(C) finds no "A" among
                // C's bases and queues the resolved B. It then dequeues B and matches B's base
                // "A".
                CurrentSubInheritor = Pending.Dequeue();
            }
            return false;
        }

        /// <summary>
        /// Climbs from this type's scope through every parent and keeps the last scope owned by a
        /// type. The result is the outermost type on that chain, or null if no scope on the chain
        /// belongs to a type.
        /// </summary>
        public TypeDeclarationStatement GetRootType()
        {
            TypeDeclarationStatement TopMost = null;
            IScope Curr = this.Scope;
            while(Curr != null)
            {
                if (Curr.ScopeStatement.StatementType == StatementType.Type)
                {
                    TopMost = (TypeDeclarationStatement)Curr.ScopeStatement;
                }
                Curr = Curr.Parent;
            }
            return TopMost;
        }
    }
}
