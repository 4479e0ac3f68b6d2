/*
 * Resolves names in parsed source to symbols. EvaluateQualifiedName splits a dotted name and
 * resolves each segment with EvaluateReference. Before each lookup it passes the previous segment
 * through GetRoot, so a variable, alias or method is replaced by what it stands for and the next
 * segment is looked up among that type's members. The two public evaluators share a per-thread
 * nesting depth capped at 100, and a per-thread set of types whose bases were already searched,
 * which is emptied when the outermost call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Calvenex.VSDP.Parser
{
    public static class Evaluator
    {
        /// <summary>
        /// Follows a statement to the one it stands for: a variable to its declared type, an alias
        /// to its original, a method to its return type. This repeats until the result is another
        /// kind of statement, such as a type, or null. For example, a variable of type Foo, where
        /// Foo is an alias of a type Bar, ends at Bar's declaration.
        /// </summary>
        public static ISymbol GetRoot(IStatement Statement, IScope Scope)
        {
            EvaluateDepth.Value += 1;
            try
            {
                // Past 100 nested evaluations the statement is returned unresolved, which ends
                // mutual recursion with EvaluateQualifiedName.
                if (EvaluateDepth.Value > 100)
                {
                    return Statement;
                }
                int loopAssert = 0;
                IStatement prev = Statement;
                while (Statement != null && (Statement.StatementType == StatementType.Variable || Statement.StatementType == StatementType.Alias || Statement.StatementType == StatementType.Method))
                {
                    IStatement Next = Statement;
                    loopAssert++;
                    // A chain longer than 100 steps is reported as an error on the file root, and
                    // the current statement is returned.
                    if (loopAssert > 100)
                    {
                        ParsingErrorNotifier.NotifyError(Scope.Root, Statement == null ? null : Statement.Span, "Detected infinite loop when getting root statement.");
                        return Statement;
                    }
                    else if (Statement != null && Statement.StatementType == StatementType.Variable)
                    {
                        // The type name is resolved in the variable's own scope, not the caller's.
                        // A result that is not an IStatement sets Next to null, which ends the
                        // loop with null.
                        Next = EvaluateQualifiedName((string)((VariableDeclarationStatement)Statement).Type, Statement.Scope) as IStatement;
                    }
                    else if (Statement != null && Statement.StatementType == StatementType.Alias)
                    {
                        ISymbol Result = EvaluateQualifiedName((string)((AliasStatement)Statement).Original, Statement.Scope);
                        Next = Result as IStatement;
                        // Unlike the other cases, an alias that names a non-statement symbol, such
                        // as a package or module, returns that symbol itself instead of null.
                        if (Next == null && Result != null)
                        {
                            return Result;
                        }
                    }
                    else if (Statement != null && Statement.StatementType == StatementType.Method && Statement.Tokens.Any(c => c.TokenType == TokenType.Keyword && (c.Value == "unittest" || c.Value == "invariant")))
                    {
                        // Go no further
                    }
                    else if (Statement != null && Statement.StatementType == StatementType.Method)
                    {
                        // The unittest and invariant case above leaves Next equal to Statement, so
                        // the check below returns those blocks as they are.
                        Next = EvaluateQualifiedName((string)((MethodDeclarationStatement)Statement).ReturnType, Statement.Scope) as IStatement;
                    }
                    // prev is never advanced, so this also stops a chain that leads back to the
                    // statement the call started from.
                    if (Next == Statement || Next == prev)
                    {
                        // No change. There is a possibility of an infinite loop here. If this situation arises, return the last statement.
                        return Statement;
                    }
                    Statement = Next;
                }
                // Reached once the statement is no longer a variable, alias or method, or has
                // become null.
                return Statement;
            }
            finally
            {
                EvaluateDepth.Value -= 1;
                // As in EvaluateReference, the outermost call clears the checked types.
                if (EvaluateDepth.Value == 0)
                {
                    CheckedTypes.Value.Clear();
                }
            }
        }

        /// <summary>
        /// Types whose bases EvaluateReference has already searched during the current outermost
        /// evaluation on this thread. Recursive lookups skip these types instead of searching their
        /// bases again.
        /// </summary>
        private static ThreadLocal<HashSet<TypeDeclarationStatement>> CheckedTypes = new ThreadLocal<HashSet<TypeDeclarationStatement>>(() => new HashSet<TypeDeclarationStatement>());
        /// <summary>
        /// Nesting depth of GetRoot and EvaluateReference on this thread. Both decrement it in
        /// finally, so it returns to zero even when an exception is thrown.
        /// </summary>
        private static ThreadLocal<int> EvaluateDepth = new ThreadLocal<int>(() => 0);

        /// <summary>
        /// Resolves a dotted name one segment at a time. For "a.b", a is resolved from Scope; if a
        /// is a variable of type T, b is then looked up in T's scope. An unresolved segment returns
        /// an UnknownSymbol at once, and the later segments are not evaluated.
        /// </summary>
        public static ISymbol EvaluateQualifiedName(string QualifiedName, IScope Scope)
        {
            if (String.IsNullOrWhiteSpace(QualifiedName))
            {
                return null;
            }
            ISymbol Current = null;
            foreach (string Reference in QualifiedName.SplitParsed('.'))
            {
                if (Current is IStatement)
                {
                    var Root = GetRoot((IStatement)Current, Scope);
                    if (Root != null)
                    {
                        Current = Root;
                    }
                }
                // The container for the next lookup: a statement's scope, or a package or module
                // itself. It is null for the first segment, which makes EvaluateReference search
                // outward from Scope.
                ISymbolContainer ChildOf = Current is IStatement ? ((IStatement)Current).Scope : Current is Package || Current is Module ? (ISymbolContainer)Current : null;
                var Result = EvaluateReference(Reference, Scope, ChildOf);
                if (Result == null)
                {
                    // The unknown symbol belongs to the container that was searched, or to Scope
                    // for a first segment. It is added there when it has a name.
                    Current = new UnknownSymbol(Reference, ChildOf ?? Scope);
                    if (!String.IsNullOrWhiteSpace(Current.GetName()))
                    {
                        (ChildOf ?? Scope).Symbols.AddSymbol(Current);
                    }
                    return Current;
                }
                else
                {
                    Current = Result;
                }
            }
            return Current;
        }

        /// <summary>
        /// Climbs from Current through each parent scope. At every level it checks, in order: the
        /// statement owning the scope (by name), the scope's symbols, an owning method's
        /// parameters, and an owning template's parameters. The first match is returned, so inner
        /// declarations hide outer ones. Returns null when the chain is exhausted.
        /// </summary>
        private static ISymbol GetSymbolFromParent(string Reference, IScope Current, bool StopWhenNoType)
        {
            ISymbol Result;
            while (Current != null)
            {
                if (Current.ScopeStatement != null && Current.ScopeStatement.GetName() == Reference)
                {
                    return Current.ScopeStatement;
                }
                Result = Current.Symbols.GetSymbol(Reference);
                if (Result != null)
                {
                    return Result;
                }
                if (Current.ScopeStatement != null && Current.ScopeStatement.StatementType == StatementType.Method)
                {
                    foreach (var Param in ((MethodDeclarationStatement)Current.ScopeStatement).GetParametersInternal())
                    {
                        if (Param.Name != null && Param.Name.Identifier == Reference)
                        {
                            return Param;
                        }
                    }
                }
                if (Current.ScopeStatement is ITemplated && ((ITemplated)Current.ScopeStatement).IsTemplate)
                {
                    foreach (var Param in ((ITemplated)Current.ScopeStatement).TemplateParameters.Parameters)
                    {
                        // A template parameter matches by its name, or, when it has no name, by
                        // the identifier of its type.
                        if ((!String.IsNullOrWhiteSpace(Param.Name.Identifier) && Param.Name.Identifier == Reference) ||
                            (String.IsNullOrWhiteSpace((string)Param.Name) && !String.IsNullOrWhiteSpace((string)Param.Type) && Param.Type.Identifier == Reference))
                        {
                            return Param;
                        }
                    }
                }
                Current = Current.Parent;
            }
            return null;
        }

        /// <summary>
        /// Resolves a single name segment. With ChildOf set, the name is looked up as a member of
        /// that container, then in its parent scopes, then in a type's bases. Without ChildOf, the
        /// name is tried as this or super, then as a package, a module, a symbol on the scope
        /// chain, a symbol of an imported module, and finally a member of the type owning
        /// CalledFrom.
        /// </summary>
        public static ISymbol EvaluateReference(string Reference, IScope CalledFrom, ISymbolContainer ChildOf)
        {
            EvaluateDepth.Value++;
            try
            {
                if (EvaluateDepth.Value > 100)
                {
                    return null;
                }
                if (String.IsNullOrWhiteSpace(Reference))
                {
                    return null;
                }

                // Any name ending in ']' is treated as an array and resolves to the object
                // module's Array symbol, whatever the element type.
                bool IsArray = Reference.EndsWith("]");
                if (IsArray)
                {
                    return FileScopeManager.ObjectModule.Symbols.GetSymbol("Array");
                }
                // The name is reduced by ParseHelper.GetRealName before lookup; a blank result
                // resolves to null.
                Reference = ParseHelper.GetRealName(Reference);
                if (String.IsNullOrWhiteSpace(Reference))
                {
                    return null;
                }
                if (ChildOf != null)
                {
                    // The reference was to a qualified member of something
                    // Examples: object.method, primary.method, module.primary
                    ISymbol Symbol = ChildOf.Symbols.GetSymbol(Reference);
                    var Statement = Symbol as IStatement;
                    if (Statement != null && !Statement.IsVisibleFromScope(CalledFrom))
                    {
                        Statement = null;
                    }
                    var PrimaryContainer = ChildOf as IScope;
                    if (PrimaryContainer != null && Symbol == null)
                    {
                        // this is a workaround to get added 'this' scopes to pickup the intellisense at the proper level of scope.
                        Symbol = GetSymbolFromParent(Reference, PrimaryContainer, true);
                    }
                    // Bases are searched only when nothing was found in the type or its enclosing
                    // scopes, and only once per type per outermost evaluation. GetAllBases walks
                    // them depth-first, and the first base that declares the name wins.
                    if (Symbol == null && PrimaryContainer != null && PrimaryContainer.ScopeStatement.StatementType == StatementType.Type && !CheckedTypes.Value.Contains((TypeDeclarationStatement)PrimaryContainer.ScopeStatement))
                    {
                        CheckedTypes.Value.Add((TypeDeclarationStatement)PrimaryContainer.ScopeStatement);
                        // if we are looking at a type, get the symbol from the base too.
                        foreach (TypeDeclarationStatement Base in ((TypeDeclarationStatement)PrimaryContainer.ScopeStatement).GetAllBases())
                        {
                            Symbol = Base.Scope.Symbols.GetSymbol(Reference);
                            if (Symbol != null)
                            {
                                return Symbol;
                            }
                        }
                    }
                    return Symbol;

                }
                else
                {
                    ISymbol Symbol = null;
                    // '.' is accepted as another spelling of 'this'.
                    if (Reference == "this" || Reference == "." || Reference == "super")
                    {
                        // Get the type owning this scope.
                        TypeDeclarationStatement Type = CalledFrom.GetTypeOwning();
                        if (Type == null || Type.Modifiers.ContainsFlag(Modifier.Static))
                        {
                            ParsingErrorNotifier.NotifyError(CalledFrom.Root, CalledFrom.Span, "Unable to use 'this' or 'super' outside of a non-static class instance.");
                            return null;
                        }
                        if (Reference != "super")
                        {
                            return Type;
                        }
                        else
                        {
                            // 'super' resolves to the first base type declared as a class; bases
                            // of any other declaration type are skipped.
                            foreach (var BaseType in Type.GetBaseTypes())
                            {
                                if (BaseType.DeclarationType == ObjectDeclarationType.Class)
                                {
                                    return BaseType;
                                }
                            }
                            // When no class base is found, the error is reported and the lookup
                            // continues below with 'super' treated as an ordinary name.
                            ParsingErrorNotifier.NotifyError(CalledFrom.Root, CalledFrom.Span, "Unable to find base class referred to by 'super'. Must be a class.");
                        }
                    }
                    if (Symbol == null)
                    {
                        // Get a package with this reference.
                        Symbol = PackageManager.GetPackage(Reference);
                    }
                    if (Symbol == null)
                    {
                        // Get a module with this reference.
                        Symbol = PackageManager.GetPackage("").Symbols.GetSymbol(Reference);
                    }
                    if (Symbol == null)
                    {
                        Symbol = GetSymbolFromParent(Reference, CalledFrom, false);
                    }
                    if (Symbol == null)
                    {
                        // we still didn't get a result. check in imported modules.
                        var Root = CalledFrom.Root;
                        // Imports are searched in order, and the loop stops at the first symbol
                        // that is a statement visible from CalledFrom.
                        foreach (Module Import in Root.GetImportedModules(false))
                        {
                            Symbol = Import.Symbols.GetSymbol(Reference);
                            if (Symbol != null)
                            {
                                var Statement = Symbol as IStatement;
                                if (Statement != null && Statement.IsVisibleFromScope(CalledFrom))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (Symbol == null)
                    {
                        var CurTypeOwning = CalledFrom.GetTypeOwning();
                        if (CurTypeOwning != null)
                        {
                            // Last, the name is retried as a member of the type owning CalledFrom.
                            // This goes through the ChildOf branch, so that type's bases are
                            // searched too.
                            Symbol = EvaluateReference(Reference, CalledFrom, CurTypeOwning.Scope);
                        }
                    }
                    return Symbol;
                }
                
            }
            finally
            {
                EvaluateDepth.Value--;
                if (EvaluateDepth.Value == 0)
                {
                    CheckedTypes.Value.Clear();
                }
            }

        }
    }
}
