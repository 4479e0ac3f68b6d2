/*
 * Turns a module's token stream into a tree of statements and nested scopes, and registers
 * built-in types and array properties in the shared object module. ParseModule hands the tokens to
 * PerformParse, which walks statement ends, classifies each fragment with GetStatementType, and
 * sends it through ReadStatements to a parser for its kind. It then either appends the collected
 * statements to the current scope or pushes a new scope for a following block and recurses, as
 * ShouldParseScope and the ParseStyle allow. Doc comments collected between statements are
 * attached to the statements that follow them, and errors are routed to the root module through
 * NotifyError. The helpers share one cursor, the TokenStreamSegment's Position, so many of them
 * save and restore it or step it back by one before continuing a loop over the same segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PackageUtils;
using System.Text.RegularExpressions;

namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// Holds no instance state: everything is static, so the object module, the registered
    /// primitives and the version filter set are shared by every parse that runs through this
    /// class.
    /// </summary>
    public static class Parser
    {
        #region Initialization and High-Level Parsing

        /// <summary>
        /// Descends from the root scope, parsing the file as requested.
        /// </summary>
        /// <param name="Module">The module to descend from.</param>
        /// <param name="Style">Style of parsing to perform.</param>
        /// <returns>An IModule reference for chaining calls.</returns>
        public static Module ParseModule(Module Module, ParseStyle Style)
        {
            // Span and the second reference to the token list are read here but not used below;
            // the parse works on Module.Tokens directly.
            var _Tokens = Module.Tokens;
            var Span = Module.Span;
            var Stream = Module.Tokens;
            
            // A module with no tokens returns at once, before it is handed to
            // PackageManager.AppendModule and before its imports are followed.
            if (_Tokens.Count == 0)
                return Module;

            // Any exception escaping the parse is written to the error output window with the file
            // path and a tab-indented stack trace. Statements already appended before the throw
            // stay in place, and the module is still appended and its imports still followed
            // below.
            try
            {
                // The module itself acts as the root scope here, so every top-level statement and
                // scope is appended directly to it.
                PerformParse(Style, Module, Stream);
            }
            catch (Exception e)
            {
                // Peace out, matey
                PackageUtils.OutputWindow.Errors.WriteLine("Exception occurred when parsing '" + Module.FilePath + "'.\r\nDetails: " + e.Message + "\r\nStack Trace:\r\n\t" + e.StackTrace.Replace("\n", "\n\t"));
            }

            // We're done... see why I'm so happy?
            PackageManager.AppendModule(Module);
            // Runs after the parse because it walks the import statements that PerformParse
            // appended to this module.
            EnsureImportsParsed(Module);

            // Returns the same instance it was given, now filled in.
            return Module;
        }

        /// <summary>
        /// Builds a synthetic statement with an empty token segment in
        /// FileScopeManager.ObjectModule. StatementType.Type gives a struct declaration named
        /// PrimitiveName with no base types and no template parameters; StatementType.Alias gives
        /// an alias named auto with an empty target, regardless of PrimitiveName; any other type
        /// throws ArgumentException.
        /// </summary>
        private static void AddMockPrimitiveStatement(string PrimitiveName, string Description, StatementType Type = StatementType.Type)
        {
            var oModule = FileScopeManager.ObjectModule;
            IStatement Prim;

            // Each primitive is modelled as a struct so that lookups treat it like any other type
            // declaration.
            if (Type == StatementType.Type)
                Prim = new TypeDeclarationStatement(ScopeSpan.FromText(PrimitiveName), ObjectDeclarationType.Struct, new ScopeSpan[] { }, null, oModule, TokenStreamSegment.Empty);
            else if (Type == StatementType.Alias)
                Prim = new AliasStatement(ScopeSpan.FromText("auto"), ScopeSpan.Empty, oModule, TokenStreamSegment.Empty);
            else
                throw new System.ArgumentException();

            ((BasicStatement)Prim).SetDocText(Description);

            // The primitive is only appended as a statement of the object module; unlike the Array
            // struct below, it is not added to the module's symbol table here.
            oModule.AppendStatement(Prim);
        }

        /// <summary>
        /// Models a built-in array property as a parameterless method declaration whose return type
        /// is given as text, for example length returning size_t. Each modifier becomes a
        /// StatementAttribute with a null parameter, in the given order, so Public, Const, Property
        /// yields three attributes.
        /// </summary>
        private static void AddMockArrayProperty(IScope ArrayType, string PropertyName, string ReturnType, string Documentation, params Modifier[] Modifiers)
        {
            // The method's scope argument is the Array scope itself, so the property is declared
            // as a member of Array.
            var Property = new MethodDeclarationStatement(ScopeSpan.FromText(PropertyName), ScopeSpan.FromText(ReturnType), ArrayType, new Parameter[] { }, null, TokenStreamSegment.Empty);
            Property.SetDocText(Documentation);
            // The array is sized from the params argument, so a call with no modifiers leaves the
            // property with an empty attribute list.
            var Attributes = new StatementAttribute[Modifiers.Length];
            for (int i = 0; i < Modifiers.Length; i++)
                Attributes[i] = new StatementAttribute(null, Modifiers[i]);
            Property.Attributes = Attributes;

            // Appending to the Array scope is what makes the property visible as a member when
            // that scope is searched.
            ArrayType.AppendStatement(Property);
        }

        /// <summary>
        /// Registers the built-in types, the auto alias and a synthetic Array struct with its
        /// properties in the shared object module. Each description is built from the matching .NET
        /// limits at run time, so the numbers shown in tooltips are the .NET values of the chosen
        /// type.
        /// </summary>
        internal static void AppendPrimitives()
        {
            // Each call appends one struct-shaped declaration; the description string becomes its
            // documentation text.
            AddMockPrimitiveStatement("bool", "An 8-bit boolean number, capable of storing either true or false. Any non-zero number is considered to be true, where-as zero is false. Standard arithmetic operations are not supported on booleans.");
            // Uses sbyte limits because this byte is signed: the text reads from -128 to 127,
            // while ubyte below uses byte limits, 0 to 255.
            AddMockPrimitiveStatement("byte", "An 8-bit signed integer, capable of storing numbers from " + sbyte.MinValue + " to " + sbyte.MaxValue + ". Note that this type is usually unsigned in other languages. You may use ubyte for an unsigned version.");
            AddMockPrimitiveStatement("cdouble", "A complex version of the double type.");
            AddMockPrimitiveStatement("cent", "A 128-bit integer, which is not currently implemented, but instead reserved for future use.");
            AddMockPrimitiveStatement("cfloat", "A complex version of the float type.");
            AddMockPrimitiveStatement("char", "An 8-bit unsigned integer, capable of storing numbers from 0 to 255. Usually used to store text.");
            AddMockPrimitiveStatement("creal", "A complex version of the real type.");
            // dchar takes the uint range, giving 0 to 4294967295 in its description.
            AddMockPrimitiveStatement("dchar", "A 32-bit unsigned integer, capable of storing numbers from " + uint.MinValue + " to " + uint.MaxValue + ". Usually used for storing UTF-32 text.");
            // The double description embeds double.MinValue, double.MaxValue and double.Epsilon as
            // formatted by the current culture when this runs.
            AddMockPrimitiveStatement("double", "A (usually) 64-bit floating point number. Has higher precision than a float, usually capable of storing from " + double.MinValue + " to " + double.MaxValue + " with an epsilon value of " + double.Epsilon + ". Unlike integers and most other languages, the default value for a double is double.nan.");
            AddMockPrimitiveStatement("float", "A 32-bit floating point number capable of storing from " + float.MinValue + " to " + float.MaxValue + " with an epsilon value of " + float.Epsilon + ". Unlike integers and most other languages, the default value for a float is float.nan.");
            AddMockPrimitiveStatement("idouble", "An imaginary version of the double type. Can be initialized by using an 'i' suffix on a floating point literal.");
            AddMockPrimitiveStatement("ifloat", "An imaginary version of the float type. Can be initialized by using an 'i' suffix on a floating point literal.");
            AddMockPrimitiveStatement("ireal", "An imaginary version of the real type. Can be initialized by using an 'i' suffix on a floating point literal.");
            AddMockPrimitiveStatement("long", "A (usually) 64-bit signed integer, capable of storing numbers from " + long.MinValue + " to " + long.MaxValue + ". Can be initialized by using an 'L' suffix.");
            // real has no .NET counterpart, so its description contains no computed range.
            AddMockPrimitiveStatement("real", "The largest floating point type the hardware is capable of supporting. For x86, this is the larger of 80 bits or the size of a double. The default value is real.nan.");
            AddMockPrimitiveStatement("short", "A 16-bit signed integer, capable of storing numbers from " + short.MinValue + " to " + short.MaxValue + ".");
            AddMockPrimitiveStatement("ubyte", "An 8-bit unsigned integer, capable of storing numbers from " + byte.MinValue + " to " + byte.MaxValue + ".");
            AddMockPrimitiveStatement("ucent", "A 128-bit unsigned integer which is not currently implemented, but instead reserved for future use.");
            AddMockPrimitiveStatement("ulong", "A (usually) 64-bit unsigned integer, capable of storing numbers from " + ulong.MinValue + " to " + ulong.MaxValue + ".");
            AddMockPrimitiveStatement("ushort", "A 16-bit unsigned integer, capable of storing numbers from " + ushort.MinValue + " to " + ushort.MaxValue + ".");
            AddMockPrimitiveStatement("void", "Indicates an absence of data. Usually used when a function does not return a value. Can also be used to prevent initializing an array or structure to zero. A void pointer or void array indicates a pointer to an unknown type, or an array of an unknown type.");
            // wchar shares the ushort range with ushort, 0 to 65535.
            AddMockPrimitiveStatement("wchar", "A 16-bit unsigned integer, capable of storing numbers from " + ushort.MinValue + " to " + ushort.MaxValue + ". Usually used for storing text.");
            AddMockPrimitiveStatement("int", "A 32-bit signed integer, capable of storing numbers from " + int.MinValue + " to " + int.MaxValue + ".");
            AddMockPrimitiveStatement("uint", "A 32-bit unsigned integer, capable of storing numbers from " + uint.MinValue + " to " + uint.MaxValue + ".");
            // The only call using StatementType.Alias, so auto becomes an alias statement rather
            // than a struct.
            AddMockPrimitiveStatement("auto", "Indicates a type that is not explicitly written, but can be figured out at compile time.", StatementType.Alias);

            // Array is built differently from the primitives: it needs its own scope so that the
            // property declarations below have somewhere to live.
            var ObjectModule = FileScopeManager.ObjectModule;
            // A struct named Array with no base types, no template parameters and an empty token
            // segment, owned by the object module.
            var ArrayStruct = new TypeDeclarationStatement(ScopeSpan.FromText("Array"), ObjectDeclarationType.Struct, new ScopeSpan[] {}, null, ObjectModule, TokenStreamSegment.Empty);
            // The scope is tied to the Array statement with the object module as parent and is not
            // a block scope; the next line points the statement back at this scope so each can
            // reach the other.
            var ArrayScope = new Scope(ArrayStruct, ObjectModule, TokenStreamSegment.Empty, false);
            ((BasicStatement)ArrayScope.ScopeStatement).Scope = ArrayScope;
            
            // init
            AddMockArrayProperty(ArrayScope, "init", "Array", "On a dynamic array, returns null. On a static array, returns an array with each element being set to the .init value of the element.", Modifier.Public, Modifier.Property);
            // sizeof and length carry Const in addition to Public and Property; init, ptr, dup and
            // idup do not.
            AddMockArrayProperty(ArrayScope, "sizeof", "size_t", "For a static array, returns the length of the array times the size, in bytes, of the elements. For a dynamic array, returns the size of two pointers.", Modifier.Public, Modifier.Const, Modifier.Property);
            AddMockArrayProperty(ArrayScope, "length", "size_t", "Returns the number of elements contained in this array.", Modifier.Public, Modifier.Const, Modifier.Property);
            AddMockArrayProperty(ArrayScope, "ptr", "void*", "Returns a pointer to the first element within the array.", Modifier.Public, Modifier.Property);
            AddMockArrayProperty(ArrayScope, "dup", "Array", "Creates a dynamic array that is the same size as this array and copies all elements to it.", Modifier.Public, Modifier.Property);
            AddMockArrayProperty(ArrayScope, "idup", "Array", "Creates a dynamic array that is the same size as this array and copies all elements to it. The returned value is immutable.", Modifier.Public, Modifier.Property);

            // Array is both appended as a child scope and added to the module's symbols, so it is
            // reachable through the scope tree and through symbol lookup.
            FileScopeManager.ObjectModule.AppendScope(ArrayScope);
            FileScopeManager.ObjectModule.Symbols.AddSymbol(ArrayStruct);
        }

        /// <summary>
        /// Follows every import statement of a freshly parsed module. Each imported name is turned
        /// into a file path; an unknown name is reported at the import's span and skipped, and a
        /// known one is requested from FileScopeManager at ParseStyle.Identifiers depth.
        /// </summary>
        private static void EnsureImportsParsed(Module Module)
        {
            // Selects statements whose StatementType is Import; the true argument is passed
            // through to GetStatements.
            foreach (var Import in Module.GetStatements((p) => p.StatementType == StatementType.Import, true))
            {
                var impSpan = ((ImportStatement)Import).ModuleImported;

                // The dotted module name as written in the import, for example std.stdio.
                string ModName = impSpan.Identifier;
                string FilePath = PathManager.GetPathForImport(ModName);
                // A null path means PathManager could not map the name to a file, so only an error
                // is recorded and the loop moves to the next import.
                if (FilePath == null)
                {
                    NotifyError(Import.Span, Module, "Unable to find module referenced by '" + ModName + "'.");
                    continue;
                }

                // Asks for the dependent file's scope at ParseStyle.Identifiers, the shallower
                // style that ShouldParseScope uses to skip method and variable bodies.
                var DependentModule = FileScopeManager.GetScope(FilePath, ParseStyle.Identifiers);
            }
        }

        /// <summary>
        /// Parses the members of an enum body, yielding one VariableDeclarationStatement per
        /// comma-separated member. A member may carry its own type before its name and an optional
        /// initializer. For 'enum E : int { A, B = 2 }' the caller passes int as BaseType, so A and
        /// B are both typed int and B's assignment is the parsed expression 2.
        /// </summary>
        private static IEnumerable<VariableDeclarationStatement> ParseEnum(TokenStreamSegment Stream, IScope Scope, ScopeSpan BaseType)
        {
            // Either the member is followed by a comma, scope end, or an '=' assignment. Sometimes
            // it has a type with it, too.
            ScopeSpan Name = null;
            // Type starts as the enum's first base type, or null when the enum has none.
            ScopeSpan Type = BaseType;

            // Each pass consumes exactly one member plus its trailing comma from Stream.
            while (!Stream.EOF())
            {
                // Reads up to the next top-level comma without including it; braces are skipped
                // whole so commas inside them do not split a member. AllowNotFound is true, so the
                // last member, which has no trailing comma, gets the rest of the stream instead of
                // an error.
                var Move = ReadUntil(Stream, Scope, ",", TokenType.Symbol, true, false, true);
                IStatement Assignment = null;

                // The first identifier is provisionally the name; it turns out to be the type if
                // another identifier follows.
                Parser.ReadQualifiedIdentifier(Move, Scope, out Name);
                Move.SkipComments(1);

                // Check for type
                if (Move.Current().TokenTypeOrDefault() == TokenType.Identifier)
                {
                    // First identifier was actually the type.
                    Type = Name;
                    // For a member like 'string S = "x"' the first read gave string, which has
                    // just been moved into Type, and this second read gives the real name S.
                    ReadQualifiedIdentifier(Move, Scope, out Name);
                    Move.SkipComments(1);
                }

                // Equals?
                if (Move.Current().IsSymbolWithValue("="))
                {
                    // Skips the '=' so the expression parse starts at the value; only the first
                    // statement produced is used as the assignment.
                    Move.Advance();
                    Assignment = ParseExpression(Scope, Move).FirstOrDefault();
                }

                // ReadUntil left Stream just past the comma it stopped at, so the token one step
                // back should be that comma unless the end of the body was reached.
                Stream.SkipComments(1);
                // Anything but a comma or the end of the body after a member is an error, and the
                // loop stops without yielding that member.
                if (!Stream.EOF() && !Stream.LookAhead(-1, true).IsSymbolWithValue(","))
                {
                    NotifyError(Move.GetFullSpan(), Scope, "Expected comma or end of scope to follow after enum identifier or assignment.");
                    break;
                }
                // The member statement keeps Move, the tokens of this member alone, as its token
                // segment.
                yield return new VariableDeclarationStatement(Name, Type, Scope, Move, Assignment);
            }
        }

        /// <summary>
        /// Parses a variable declaration or a parameter: first the type, then one or more
        /// comma-separated names, each with an optional initializer. For 'int a, b = 3' it yields a
        /// typed int with no assignment, then b typed int with assignment 3. With IsParameter true
        /// it yields Parameter objects instead, and with IsTemplate true it also accepts 'T : Base'
        /// specializations.
        /// </summary>
        private static IEnumerable<VariableDeclarationStatement> ParseVariable(TokenStreamSegment Stream, IScope Scope, bool IsParameter, bool IsTemplate)
        {
            // Current is reused as the loop cursor while skipping to the type.
            Token Current;
            ScopeSpan TypeQId, NameQId;

            // First, we need the type. So, loop to the identifier, THEN qualify (to avoid qualifying the type)
            while ((Current = Stream.Current()).TokenType != TokenType.EndOfFile)
            {
                // Modifiers, keywords and other leading tokens are passed over until the first
                // identifier, or '...' for a variadic, so that qualifying starts at the type
                // rather than at a storage class.
                if (Current.TokenType == TokenType.Identifier || Current.IsSymbolWithValue("..."))
                    break;
                // Step past the leading token that is not part of the type.
                Stream.Advance();
            }
            // Reads the whole qualified type, template arguments, pointers and array suffixes
            // included, leaving Stream on the first token after it.
            ReadQualifiedIdentifier(Stream, Scope, out TypeQId);

            // Second, the name. If this is a parameter, perform another qualify
            // Let's also perform a loop, for cases like "int Foo, bar"
            bool HadComma = false;
            // The first pass always runs; later passes run only while the current token is a
            // comma, which is how 'int a, b' produces two declarations.
            while (!HadComma || Stream.Current().IsSymbolWithValue(","))
            {
                // On later passes the comma itself is skipped before reading the next name.
                if (HadComma)
                    Stream.Advance();
                else
                    HadComma = true;

                // Parameter storage classes may sit between type and name, so modifier tokens are
                // skipped here only for parameters.
                if (IsParameter)
                    Stream.SkipTokens(TokenType.Modifier, 1);
                // Normal case: an identifier follows the type and becomes the name.
                if (Stream.Current().TokenType == TokenType.Identifier)
                    ReadQualifiedIdentifier(Stream, Scope, out NameQId);
                else if (!IsParameter)
                {
                    // A non-parameter with only one identifier, as in 'x = 5', is read as a name
                    // with no type, so the identifier moves from TypeQId to NameQId.
                    NameQId = TypeQId;
                    TypeQId = null;
                }
                else
                    NameQId = null;
                // Skips comments before checking what follows the name.
                Stream.SkipComments(1);
                if (IsParameter)
                    Stream.SkipTokens(TokenType.Modifier, 1);
                // Current2 is the token after the name and decides between another name, a
                // specialization, an initializer or the next comma.
                var Current2 = Stream.Current();
                // A second identifier right after the name is only legal for parameters.
                if (Current2.TokenType == TokenType.Identifier)
                {
                    // With three identifiers in a parameter the last two win: for 'a b c', the
                    // earlier name b becomes the type and c the name.
                    if (IsParameter)
                    {
                        // Shift the name read so far into the type slot before reading the real
                        // name.
                        TypeQId = NameQId;
                        ReadQualifiedIdentifier(Stream, Scope, out NameQId);
                        Stream.SkipComments(1);
                        if (IsParameter)
                            Stream.SkipTokens(TokenType.Modifier, 1);
                        Current2 = Stream.Current();
                    }
                    else
                    {
                        // A repeated type in a variable list, as in 'int Foo, int Bar', lands
                        // here: on the second pass int is read as the name and Bar is left over.
                        NotifyError(Current2.Location, Scope, "Expected a single (qualified) identifier for variable names, or else an assignment. Example: 'int Foo, Bar', not ' int Foo, int Bar'.");
                    }
                }

                // Check for template alias
                if (IsTemplate && Current2.IsSymbolWithValue(":"))
                {
                    // For a template parameter 'T : Object', the single identifier T was read as
                    // the type and the name was left null; it is moved to the name and the
                    // identifier after ':' becomes the type, so T is specialized on Object.
                    NameQId = TypeQId;
                    Stream.Advance();
                    ReadQualifiedIdentifier(Stream, Scope, out TypeQId);
                }

                // Is it an assignment?
                IStatement Assignment;
                // An initializer follows the name.
                if (Current2.IsSymbolWithValue("="))
                {
                    // Skip the '='.
                    Stream.Advance();
                    // The value runs up to the next top-level comma, excluding it, or to the end
                    // of the declaration when there is no comma.
                    TokenStreamSegment ValueStream = ReadUntil(Stream, Scope, ",", TokenType.Symbol, true, false, true);
                    // ReadUntil moved Stream past the comma it stopped at; stepping back puts
                    // Stream on that comma so the while condition sees it and reads the next name.
                    Stream.Position -= 1;
                    // Only the first statement from the value's tokens is kept as the assignment.
                    Assignment = ParseExpression(Scope, ValueStream).FirstOrDefault();
                }
                else
                    Assignment = null;


                // Each yielded declaration uses the whole Stream as its token segment, so names in
                // one list share the same tokens.
                if (IsParameter)
                    yield return new Parameter(NameQId, TypeQId, Assignment, Scope, Stream);
                else
                    yield return new VariableDeclarationStatement(NameQId, TypeQId, Scope, Stream, Assignment);
            }
            if (!HadComma)
            {
                NotifyError(Stream.Current().Location, Scope, "Expected identifier to follow type for variable declaration.");
            }
        }

        /// <summary>
        /// Parses a bracketed parameter list starting at the current opening parenthesis and leaves
        /// Stream after the matching closer. Empty parentheses yield an empty array without calling
        /// ParseVariable.
        /// </summary>
        private static IEnumerable<Parameter> ParseParameters(TokenStreamSegment Stream, IScope Scope, bool IsTemplate)
        {
            // Comments between a name and its '(' are skipped so Match starts on the brace.
            Stream.SkipComments(1);
            // Match consumes the bracketed group from Stream and returns the tokens it enclosed.
            TokenStreamSegment ParameterStream = ParseHelper.Match(Stream, Scope);
            // '()' gives a zero-length segment, which means no parameters.
            if (ParameterStream.Count == 0)
                return new Parameter[] { }; // Empty parameter stream.

            // The list forces ParseVariable's lazy sequence to run completely before the caller
            // continues with Stream.
            var Parameters = new List<Parameter>();
            // ParseVariable is called in parameter mode, so every element it yields is a
            // Parameter.
            foreach (var param in ParseVariable(ParameterStream, Scope, true, IsTemplate))
            {
                if (param.Name != null && param.Type == null)
                    Parameters.Add(new Parameter(null, param.Type, param.AssignmentStatement, param.Scope, param.Tokens));
                else Parameters.Add((Parameter)param);
            }
            // Returned as a list, so callers can enumerate it more than once without parsing
            // again.
            return Parameters;
        }

        /// <summary>
        /// Parses 'if (condition)' starting before the keyword: it skips to the if keyword,
        /// requires an opening parenthesis, and parses the bracketed condition as an expression. It
        /// returns null after reporting an error when the parenthesis is missing or no expression
        /// comes out. Also used for template constraints in ParseTemplateParams and ParseMethod.
        /// </summary>
        private static IfStatement ParseIf(TokenStreamSegment Stream, IScope Scope)
        {
            // Leaves Stream on the token after the if keyword.
            ReadUntil(Stream, Scope, "if", TokenType.Keyword, true);
            Stream.SkipComments(1);
            // The condition must be parenthesized; 'if x' is rejected here.
            if (!Stream.Current().IsSymbolWithValue("("))
            {
                NotifyError(Stream.Current().Location, Scope, "Expected open brace to follow if statement. Example: 'if(true) { }'");
                return null;
            }
            // Match consumes the parenthesized group, so Stream ends up after the closing
            // parenthesis, where a constraint or body follows.
            TokenStreamSegment Condition = ParseHelper.Match(Stream, Scope);
            // Only the first statement from the condition's tokens is taken.
            var Statement = ParseExpression(Scope, Condition).FirstOrDefault();

            // Null here means the condition's tokens produced no statement.
            if (Statement == null)
            {
                NotifyError(Stream.GetFullSpan(), Scope, "Unable to parse condition for if statement.");
                return null;
            }

            // The statement keeps the whole Stream as its tokens, not just the condition.
            var IfStatement = new IfStatement(Statement, Stream, Scope);
            return IfStatement;
        }

        /// <summary>
        /// Reports an error and returns false when the current token is not an identifier; it never
        /// moves Stream.
        /// </summary>
        private static bool EnsureIdentifier(TokenStreamSegment Segment, IScope Scope)
        {
            // Checks only the current token's type, not its text.
            if (Segment.Current().TokenType != TokenType.Identifier)
            {
                NotifyError(Segment.Current().Location, Scope, "Expected Identifier, not " + Segment.Current().TokenType + ".");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses one import declaration into statements, in the order they appear. Each plain
        /// module name yields an Implicit ImportStatement. 'io = std.io' yields an Explicit
        /// ImportStatement plus a private alias from io to std.io. After ':' the last import
        /// becomes Selective, and each listed name yields a private alias to module.name; for Form
        /// 3 these are writefln to std.stdio.writefln and foo to std.stdio.write.
        /// </summary>
        private static IEnumerable<IStatement> ParseImport(TokenStreamSegment Stream, IScope Scope)
        {
            // Form 1: import core.sys, core.runtime;
            // Form 2: import io = std.io, std.conv;
            // Form 3: import std.stdio : writefln, foo = write;
            // Form 4: import std.string : string = string;

            ReadUntil(Stream, Scope, "import", TokenType.Keyword);
            // The scan below starts on the first token after the import keyword.
            Stream.SkipComments(1);

            // Once set by ':' it stays set, so every later name in the declaration is treated as a
            // selected symbol.
            bool IsSelectiveImport = false;
            ImportStatement ParentStatement = null;

            Token Current = null;
            ScopeSpan Identifier = null, Rename = null;
            // Iterates the rest of the declaration up to its terminating ';'.
            foreach (var Item in Stream.ReadUntilEndStatement(false, Scope))
            {
                Current = Item;
                // Only single-character ':' and ',' are meaningful between names.
                if (Current.TokenType == TokenType.Symbol)
                {
                    string value = Current.Value;
                    // A longer symbol is reported, and its first character is still classified
                    // below.
                    if (value.Length > 1)
                        NotifyError(Current.Location, Scope, "Unexpected symbol '" + value + "' in import list.");
                    // The symbol's first character is what the switch classifies.
                    char s = value[0];
                    switch (s)
                    {
                        // A second ':' is reported, but parsing continues.
                        case ':':
                            if (IsSelectiveImport)
                                NotifyError(Current.Location, Scope, "Expected only one double-dot in import list.");
                            else
                                IsSelectiveImport = true;
                            // Marks the import parsed just before the ':' as selective.
                            ParentStatement.ImportType = ImportType.Selective;
                            break;
                        // Commas only separate names; the next identifier starts a new item.
                        case ',':
                            break;
                        default:
                            NotifyError(Current.Location, Scope, "Unexpected symbol '" + s + "' in import list.");
                            break;
                    }
                }
                else if (Current.TokenType == TokenType.Identifier)
                {
                    // Cleared for each item so a rename from the previous item does not carry
                    // over.
                    Rename = null; // Rename will be the package statement if Identifier is not null.
                    // Reads a dotted name such as std.stdio and moves past it.
                    Parser.ReadQualifiedIdentifier(Stream, Scope, out Identifier);
                    Stream.SkipComments(1);
                    // Current2 is the token after the name and decides whether this item is a
                    // rename.
                    Token Current2 = Stream.Current();
                    // Only a symbol can extend an item; other tokens are reported below unless at
                    // the end.
                    if (Current2 != null && Current2.TokenType == TokenType.Symbol)
                    {
                        string value = Current2.Value;
                        if (value.Length > 1)
                            NotifyError(Current2.Location, Scope, "Unexpected symbol '" + value + "' in import list.");

                        char s = value[0];
                        switch (s)
                        {
                            // 'name = target': the name read first is the new name, and the
                            // qualified name after '=' is the real module or symbol.
                            case '=':
                                Stream.Advance();
                                // The name read first is kept as the rename before Identifier is
                                // overwritten.
                                Rename = Identifier;
                                Parser.ReadQualifiedIdentifier(Stream, Scope, out Identifier);
                                break;
                            default:
                                break;
                        }
                    }
                    else if (Current2 != null && Current2.TokenType != TokenType.EndOfFile)
                    {
                        NotifyError(Current.Location, Scope, "Expected symbol, not " + Current.TokenType + ".");
                    }
                    // Steps back one so the foreach's next step lands on the token after the name
                    // rather than skipping it.
                    Stream.Position -= 1;
                    // In selective mode the item names a symbol inside the module imported before
                    // the ':'.
                    if (IsSelectiveImport)
                    {
                        // Builds the target text from the module name and the symbol, for example
                        // std.stdio plus writefln gives std.stdio.writefln.
                        ScopeSpan Span = ScopeSpan.FromText(ParentStatement.ModuleImported.Identifier + "." + Identifier.GetText());
                        AliasStatement Alias;
                        // Without a rename, the alias takes the symbol's own name; with one, it
                        // takes the rename.
                        if (Rename == null)
                            Alias = new AliasStatement(Identifier, Span, Scope, Stream);
                        else
                            Alias = new AliasStatement(Rename, Span, Scope, Stream);
                        // Selective import aliases are marked private.
                        Alias.Attributes = new StatementAttribute[] { new StatementAttribute(null, Modifier.Private) };
                        yield return Alias;
                    }
                    else
                    {
                        // A module import item, recorded as the parent for any later ':' list.
                        ImportStatement Statement;
                        // Assigns and yields in one step, so ParentStatement always holds the most
                        // recent import statement.
                        if (Rename == null)
                            yield return Statement = ParentStatement = new ImportStatement(Scope, Identifier, Stream, ImportType.Implicit);
                        else
                        {
                            // A renamed import is recorded as Explicit, and the alias that follows
                            // makes the rename refer to the module.
                            yield return Statement = ParentStatement = new ImportStatement(Scope, Identifier, Stream, ImportType.Explicit);
                            // The alias target is the imported module's dotted name, for example
                            // io referring to std.io.
                            var RenameAlias = new AliasStatement(Rename, ScopeSpan.FromText(ParentStatement.ModuleImported.Identifier), Scope, Stream);
                            RenameAlias.Attributes = new StatementAttribute[] { new StatementAttribute(null, Modifier.Private) };
                            yield return RenameAlias;
                        }
                    }
                }
                else
                {
                    NotifyError(Current.Location, Scope, "Expected Symbol or Identifier, not " + Current.TokenType + ".");
                }
            }
        }

        /// <summary>
        /// Returns null unless the current token opens a parenthesis. Otherwise it parses the
        /// bracketed list with template rules, which allow 'T : Base', and then an optional 'if
        /// (...)' constraint, so 'S(T) if (cond)' gives one parameter T and a constraint.
        /// </summary>
        private static TemplateParameters ParseTemplateParams(TokenStreamSegment Stream, IScope Scope)
        {
            // Skip comments so the '(' check sees the real next token.
            Stream.SkipComments(1);
            // No parenthesis means the declaration is not templated.
            if (!Stream.Current().IsSymbolWithValue("("))
                return null;

            // ParseParameters consumes the parentheses, leaving Stream on whatever follows, which
            // may be the if keyword.
            var TemplateParams = ParseParameters(Stream, Scope, true).ToArray();

            IfStatement Constraint;
            // A constraint is recognised only when the token right after the closing parenthesis
            // is the keyword if.
            if (Stream.Current().TokenType == TokenType.Keyword && Stream.Current().Value == "if")
                Constraint = ParseIf(Stream, Scope);
            else
                Constraint = null;

            // Parameters and constraint are bundled for the declaration that owns them.
            return new TemplateParameters(TemplateParams, Constraint);
        }

        /// <summary>
        /// Parses a class, struct, interface, enum or union header into a TypeDeclarationStatement:
        /// the keyword, an optional name, optional template parameters and an optional ':' list of
        /// base types. For 'class A(T) : B, I' it yields name A, template parameter T and base
        /// types B and I. It returns null after reporting an error when the keyword is missing or
        /// an interface, or a keyword with no matching kind, has no name.
        /// </summary>
        private static TypeDeclarationStatement ParseType(TokenStreamSegment Stream, IScope Scope)
        {
            // ObjectDeclarationType.None stands for a keyword that Enum.TryParse could not map.
            const ObjectDeclarationType Invalid = ObjectDeclarationType.None;

            // Format:
            // Form 1: class|struct|interface|enum Identifier
            // Form 2: class|struct|interface|enum Identifier? : BaseType|InterfaceType..., InterfaceType
            var TypeKeyword = Stream.ReadUntilMatch(new[] { "class", "struct", "interface", "enum", "union" }, TokenType.Keyword, 1, false);
            // Consumes the tokens read up to the keyword, so the check below looks at the keyword
            // itself.
            TypeKeyword.EatValues();
            // The current token must be one of the declaration keywords in
            // BasicIdentifiers.ObjectDeclarations.
            if (!BasicIdentifiers.ObjectDeclarations.Contains(Stream.Current().Value))
            {
                NotifyError(Stream.Current().Location, Scope, "Expected identifier following type declaration. Example: 'class Foo { }'.");
                return null;
            }
            ObjectDeclarationType DeclType;
            // Case-insensitive parse of the keyword text, so class maps to the member whose name
            // matches it ignoring case.
            if (!Enum.TryParse(Stream.Current().Value, true, out DeclType))
                DeclType = Invalid;

            // Move past the keyword to where the name should be.
            Stream.Advance();
            Stream.SkipComments(1);
            ScopeSpan Identifier;
            TemplateParameters TemplateParams;
            // A missing name means an anonymous declaration, as in 'struct { int a; }'.
            if (Stream.Current().TokenType != TokenType.Identifier)
            {
                // Declarations of kind None or Interface are rejected when nameless; other kinds
                // go on with a null name and no template parameters.
                if (DeclType == ObjectDeclarationType.None || DeclType == ObjectDeclarationType.Interface)
                {
                    NotifyError(Stream.LookAhead(-1, true).Location, Scope, "Anonymous classes and interfaces are not allowed.");
                    return null;
                }
                // Nameless types carry no template parameters.
                Identifier = null;
                TemplateParams = null;
            }
            else
            {
                // A qualified read keeps dotted and template-argument forms of the name as one
                // span.
                ReadQualifiedIdentifier(Stream, Scope, out Identifier);
                Stream.SkipComments(1);
                // Null unless a parenthesized parameter list follows the name.
                TemplateParams = ParseTemplateParams(Stream, Scope);
                Stream.SkipComments(1);
            }
            // Stays null when there is no ':' and becomes an empty array in the result.
            List<ScopeSpan> BaseClasses = null;
            // A ':' after the name or template parameters starts the base class and interface
            // list.
            if (Stream.Current().IsSymbolWithValue(":"))
            {
                BaseClasses = new List<ScopeSpan>();
                bool Found = false;
                // Skip the ':' itself.
                Stream.Position += 1;
                // Reads names separated by commas, for example 'B, I'.
                foreach (var Item in ReadCommaSeparatedIdentifiers(Stream, Scope))
                {
                    Found = true;
                    BaseClasses.Add(Item);
                }
                // Found stays false only if the identifier reader yields nothing.
                if (!Found)
                {
                    NotifyError(Stream.Current().Location, Scope, "Expected Identifier to follow ':' for base class and interface list.");
                }
            }
            // The statement is built with the whole Stream as its tokens.
            return new TypeDeclarationStatement(Identifier, DeclType, BaseClasses == null ? new ScopeSpan[] { } : BaseClasses.ToArray(), TemplateParams, Scope, Stream);
        }

        /// <summary>
        /// Parses a method header. A unittest or invariant keyword anywhere in Stream yields a
        /// placeholder method named by that keyword's location, with no return type or parameters.
        /// Otherwise it reads the return type and name, or takes a name of this as a constructor,
        /// or a name after template as a template declaration. It then reads one or two parameter
        /// lists: with two, as in 'T max(T)(T a, T b) if (...)', the first is template parameters,
        /// the second runtime parameters, and a constraint may follow.
        /// </summary>
        private static MethodDeclarationStatement ParseMethod(TokenStreamSegment Stream, IScope Scope)
        {
            // Form 1: returntype memberName ()
            // Form 2: ReturnType indentifier ( params )
            // Form 3: [static | const] this ( params )
            // Form 4: [static | const] ~ this ( params )
            // Form 5: aggregate.memberName ( params )

            // If we find invariant or unittest, we will skip everything.
            var NestedInvariant = Stream.FirstOrDefault(p => p.TokenType == TokenType.Keyword && (p.Value == "unittest" || p.Value == "invariant"));
            // Checks the whole Stream, not just the head, so any method segment containing one of
            // these keywords becomes a placeholder.
            if (NestedInvariant != null)
                return new MethodDeclarationStatement(NestedInvariant.Location, null, Scope, new Parameter[] { }, null, Stream);

            // Stops just past the first identifier of the header.
            ReadUntil(Stream, Scope, null, TokenType.Identifier);
            // ReadUntil moved past the identifier; stepping back puts Stream on it again.
            Stream.Position -= 1;
            Stream.SkipComments(1);

            ScopeSpan ReturnType, Identifier;
            // Whether the token before the first identifier is the template keyword decides which
            // branch below reads the header.
            bool IsTemplateConstructor = Stream.LookAheadWithSkip(-1, Scope).ValueOrDefault() == "template";
            var TemplateSpan = IsTemplateConstructor ? Stream.LookAheadWithSkip(-1, Scope).Location : null;

            // For an ordinary method this first read is the return type; for this, or for a
            // template, it is the name.
            ReadQualifiedIdentifier(Stream, Scope, out ReturnType);
            // Modifiers between return type and name, such as a trailing storage class, are
            // skipped before the name is read.
            if (!IsTemplateConstructor)
            {
                while (Stream.Current().TokenType == TokenType.Modifier) Stream.Advance();
                // Comments after the modifiers are skipped as well.
                Stream.SkipComments(1);

                // A constructor 'this(...)' has no return type: the identifier read above is the
                // name.
                if (ReturnType.GetText() == "this")
                {
                    Identifier = ReturnType;
                    ReturnType = null;
                }
                else
                {
                    ReadQualifiedIdentifier(Stream, Scope, out Identifier);
                }
            }
            else
            {
                // For 'template Foo(T)' the name is Foo and the template keyword's location fills
                // the return type slot.
                Identifier = ReturnType;
                ReturnType = TemplateSpan;
            }

            // A method header must have a parenthesized list right after the name.
            if (!Stream.Current().IsSymbolWithValue("("))
            {
                NotifyError(Stream.Current().Location, Scope, "Expected parameter list after second identifier for method declaration. Example: 'int foo();'.");
                return null;
            }

            // The first list is parsed with template rules because whether it is template or
            // runtime parameters is only known once the next token is seen.
            var Params = ParseParameters(Stream, Scope, true);

            IEnumerable<Parameter> MethodParams;
            // A second parenthesized list means the first one was template parameters.
            if (Stream.Current().IsSymbolWithValue("("))
                MethodParams = ParseParameters(Stream, Scope, false);
            else MethodParams = null;

            Parameter[] RuntimeParams;
            TemplateParameters TemplateParams;
            // Two lists: the first becomes the template parameters and the second the runtime
            // ones.
            if (MethodParams != null)
            {
                Stream.SkipComments(1);
                IfStatement Constraint;
                if (Stream.Current().TokenType == TokenType.Keyword && Stream.Current().Value == "if")
                    Constraint = ParseIf(Stream, Scope);
                else Constraint = null;

                // ParseParameters returns a List, so this ToArray copies a finished list rather
                // than parsing again.
                RuntimeParams = MethodParams.ToArray();
                // The constraint, if any, is attached to the template parameters.
                TemplateParams = new TemplateParameters(Params.ToArray(), Constraint);
            }
            else
            {
                // One list: it is the runtime parameter list, and the method is not templated.
                RuntimeParams = Params.ToArray();
                TemplateParams = null;
            }

            // The statement's tokens are the whole Stream passed in.
            var Method = new MethodDeclarationStatement(Identifier, ReturnType, Scope, RuntimeParams, TemplateParams, Stream);
            return Method;
        }

        /// <summary>
        /// Parses 'alias Original Renamed' or 'typedef Original Renamed', with any number of
        /// comma-separated new names. 'alias int myint, myint2;' yields two AliasStatements, each
        /// mapping its new name to int. An error is reported if no new name follows.
        /// </summary>
        private static IEnumerable<AliasStatement> ParseAlias(TokenStreamSegment Stream, IScope Scope)
        {
            // Scans forward to the alias or typedef keyword, stopping on it.
            foreach (var Token in Stream.ReadUntilEndStatement(false, Scope))
            {
                if (Token.TokenType == TokenType.Keyword && (Token.Value == "alias" || Token.Value == "typedef"))
                    break;
            }
            // Step past the keyword.
            Stream.Position += 1;
            Stream.SkipComments(1);

            ScopeSpan Original;
            // The first qualified name is the existing name being aliased.
            ReadQualifiedIdentifier(Stream, Scope, out Original);

            // Any records whether at least one new name was yielded.
            bool Any = false;
            // Every comma-separated name after the original becomes its own alias of the same
            // original.
            foreach (var Rename in ReadCommaSeparatedIdentifiers(Stream, Scope))
            {
                Any = true;
                yield return new AliasStatement(Rename, Original, Scope, Stream);
            }

            // Reported only after the sequence is enumerated, since this method is an iterator.
            if (!Any)
                NotifyError(Stream.GetFullSpan(), Scope, "Expected identifier following identifier for alias. Format: 'alias Original Renamed;'");
        }

        #endregion

        #region Subparsing

        /// <summary>
        /// Classifies the statement at Stream's position without consuming it; the finally block
        /// always restores Position. Keywords decide directly, for example import, class or alias.
        /// enum looks ahead: 'enum {', 'enum :', 'enum X {' and 'enum X : int' are types, while
        /// 'enum X = 3', 'enum X[' and 'enum int X' are variables. Identifiers before any '='
        /// decide between method and variable: 'int f(' is a method, 'int x' and 'auto x = 5' are
        /// variables, and 'this(' is a method. Anything else is Expression, or Empty if nothing was
        /// read.
        /// </summary>
        private static StatementType GetStatementType(TokenStreamSegment Stream, IScope Scope)
        {
            // Start is where the finally block puts Position back, and the Empty check compares
            // against it.
            int Start = Stream.Position;
            // The try/finally guarantees Position is restored even on the early returns inside the
            // loop.
            try
            {
                // Once an '=' is seen, identifiers after it are values, not declarations, so they
                // are ignored.
                bool HadAssignment = false;
                // Walks up to the end of the current statement.
                foreach (var Current in Stream.ReadUntilEndStatement(false, Scope))
                {
                    switch (Current.TokenType)
                    {
                        // Symbols only matter for skipping brackets and for noting the first '='.
                        case TokenType.Symbol:
                            {
                                string Value = Current.Value;
                                // An opening bracket is matched and skipped so that keywords and
                                // identifiers inside it do not affect the classification.
                                if (Value.Length == 1 && ParseHelper.IsBraceExcludingAttribute(Value[0]))
                                {
                                    // IsClosingBrace returns true for a closer, which here has no
                                    // opener and is reported.
                                    if (ParseHelper.IsClosingBrace(Value[0]).Value)
                                        NotifyError(Current.Location, Scope, "Found too many closing braces for opening braces.");
                                    else
                                    {
                                        // Consumes the whole bracketed group.
                                        ParseHelper.Match(Stream, Scope);
                                        // Step back so the loop's advance lands on the token after
                                        // the group.
                                        Stream.Position -= 1;
                                        break;
                                    }
                                }
                                // Remembers that an assignment has started.
                                if (!HadAssignment && Value == "=")
                                    HadAssignment = true;
                            }
                            break;
                        // Keywords that are not listed below are skipped by the inner default's
                        // continue.
                        case TokenType.Keyword:
                            {
                                // The first recognised keyword decides the type on its own.
                                switch (Current.Value)
                                {
                                    case "import":
                                        return StatementType.Import;
                                    case "module":
                                        return StatementType.Module;
                                    case "class":
                                    case "struct":
                                    case "interface":
                                    case "union":
                                        return StatementType.Type;
                                    case "asm":
                                        return StatementType.Assembly;
                                    case "if":
                                        return StatementType.If;
                                    case "alias":
                                    case "typedef":
                                        return StatementType.Alias;
                                    // enum falls out of the switch to the look-ahead below, since
                                    // it may declare a type or a constant.
                                    case "enum":
                                        break;
                                    case "template":
                                        return StatementType.Method;
                                    case "unittest":
                                    case "invariant":
                                        return StatementType.Method;
                                    default:
                                        // Other keywords, such as storage classes, go on to the
                                        // next token.
                                        continue;
                                }

                                // Enums may either declare a type or a constant.
                                var Next = Stream.LookAhead(1, true);
                                // One token ahead: '{' or ':' right after enum is an anonymous
                                // enum type.
                                if (Next != null && Next.TokenType == TokenType.Symbol && (Next.Value == "{" || Next.Value == ":"))
                                    return StatementType.Type;

                                // Two tokens ahead decides the named forms.
                                var Next2 = Stream.LookAhead(2, true);
                                if (Next2 != null)
                                {
                                    string Value2 = Next2.Value;
                                    if (Next2.TokenType == TokenType.Symbol && (Value2 == ":" || Value2 == "{"))
                                        return StatementType.Type;
                                    // 'enum X = 3' or 'enum X[' declares a constant, not a type.
                                    if (Next2.TokenType == TokenType.Symbol && (Value2 == "=" || Value2 == "["))
                                        return StatementType.Variable;
                                    // 'enum int X' is a typed constant.
                                    if (Next2.TokenType == TokenType.Identifier)
                                        return StatementType.Variable;
                                }
                                // None makes PerformParse skip this fragment.
                                NotifyError(Current.Location, Scope, "Unknown enum value to parse. Expected two tokens ahead to be an identifier, equals, scope open, or base class.");
                                return StatementType.None;
                            }
                        // Identifiers only count before any '='.
                        case TokenType.Identifier:
                            {
                                // In 'x = y', y comes after the '=' and is ignored.
                                if (!HadAssignment)
                                {
                                    // Finds the nearest scope that declares something, to see if
                                    // this is an enum body.
                                    var DeclarationScope = Scope.GetDeclarationScope();
                                    // Inside an enum body every member is a variable, whatever
                                    // follows it.
                                    if (DeclarationScope.ScopeStatement.StatementType == StatementType.Type && ((TypeDeclarationStatement)DeclarationScope.ScopeStatement).DeclarationType == ObjectDeclarationType.Enum)
                                        return StatementType.Variable;

                                    // Reached with a modifier token through the goto below; the
                                    // modifier is stepped over before reading the type.
                                    if (Current.TokenType == TokenType.Identifier)
                                        ReadQualifiedIdentifier(Stream, Scope);
                                    else
                                        Stream.Advance();

                                    // AfterType is the token after the first qualified name.
                                    var AfterType = Stream.Current();
                                    // Two names in a row are 'type name'; what follows the second
                                    // decides method or variable.
                                    if (AfterType.TokenType == TokenType.Identifier)
                                    {
                                        ReadQualifiedIdentifier(Stream, Scope);
                                        var AfterName = Stream.Current();
                                        if (AfterName != null && AfterName.TokenType == TokenType.Symbol && AfterName.Value == "(")
                                            return StatementType.Method;
                                        return StatementType.Variable;
                                    }
                                    // 'this(' is a constructor.
                                    if (AfterType.IsSymbolWithValue("(") && Current.Value == "this")
                                        return StatementType.Method;
                                    // Step back so the loop's advance lands on the token after the
                                    // type rather than skipping it.
                                    Stream.Position -= 1;
                                }
                            }
                            break;
                        // A modifier directly followed by 'name =', as in 'auto x = 5', is handled
                        // as a declaration.
                        case TokenType.Modifier:
                            {
                                // Peek looks at the next token without moving.
                                var Peeked = Stream.Peek(true);
                                if (Peeked != null && Peeked.TokenType == TokenType.Identifier)
                                {
                                    // Saved so the look-ahead can be undone.
                                    int Position = Stream.Position;
                                    Stream.Advance();
                                    ReadQualifiedIdentifier(Stream, Scope);
                                    var AfterIdentifier = Stream.Current();
                                    // Restore before deciding, so the identifier case starts from
                                    // the modifier.
                                    Stream.Position = Position;
                                    // Only 'modifier name =' jumps to the identifier case; 'const
                                    // int x' is handled when the loop reaches int.
                                    if (AfterIdentifier != null && AfterIdentifier.Value == "=")
                                        goto case TokenType.Identifier;
                                }
                            }
                            break;
                    }
                }
                // Nothing consumed means the statement was empty, such as a lone ';'.
                if (Stream.Position == Start)
                    return StatementType.Empty;
                return StatementType.Expression;
            }
            finally
            {
                Stream.Position = Start;
            }
        }

        /// <summary>
        /// Dispatches one statement fragment to the parser for its type and yields what it
        /// produces. The method is an iterator, so no parsing happens until a caller enumerates it;
        /// PerformParse uses ToArray to run it fully.
        /// </summary>
        private static IEnumerable<IStatement> ReadStatements(IScope Scope, StatementType Type, TokenStreamSegment Stream)
        {
            // Alias usually contains references.
            // Variable usually contains a type reference and variable references.
            // Type usually contains references.
            // Alias usually contains references.
            // Method usually contains references.
            // Module only contains itself
            // Import only contains itself
            // Expression, well, you get the picture.

            // Each reference will have to be resolved. Later.

            // The above functions will deal with the not-easy/not-needed-now task of finding references.
            // Check for unexpected behavior.


            switch (Type)
            {
                #region Expression
                // An expression may yield more than one statement when it contains an implicit
                // scope.
                case StatementType.Expression:
                    foreach (var Exp in ParseExpression(Scope, Stream))
                        yield return Exp;
                    break;
                #endregion
                #region Variable
                // Variables are parsed as enum members when the enclosing declaration is an enum.
                case StatementType.Variable:
                    // The nearest scope that declares something decides enum or ordinary
                    // variables.
                    var oParent = Scope.GetDeclarationScope();
                    var PType = oParent.ScopeStatement as TypeDeclarationStatement;

                    // This cannot be a nested method
                    if (PType != null && PType.DeclarationType == ObjectDeclarationType.Enum)
                    {
                        // The enum's first base type, for example ubyte in 'enum E : ubyte { A }',
                        // becomes the default member type.
                        var BType = PType.BaseClasses == null ? null : PType.BaseClasses.FirstOrDefault();
                        // Each member of the enum body comes out as its own declaration.
                        foreach (var Vars in ParseEnum(Stream, Scope, BType))
                            yield return Vars;
                    }
                    else
                    {
                        // Ordinary declarations, not parameters and not template parameters.
                        foreach (var Vars in ParseVariable(Stream, Scope, false, false))
                            yield return Vars;
                    }
                    break;
                #endregion
                #region Method
                // One method per fragment.
                case StatementType.Method:
                    yield return ParseMethod(Stream, Scope);
                    break;
                #endregion
                #region If
                // Null is possible if the condition is malformed; PerformParse drops null
                // statements.
                case StatementType.If:
                    yield return ParseIf(Stream, Scope);
                    break;
                #endregion
                #region Alias
                // Several aliases may come from one declaration.
                case StatementType.Alias:
                    foreach (var Alias in ParseAlias(Stream, Scope))
                        yield return Alias;
                    break;
                #endregion
                #region Module
                // The module declaration names this file.
                case StatementType.Module:
                    // Calls the private token-level overload, not the public ParseModule.
                    yield return ParseModule(Stream, Scope);
                    break;
                #endregion
                #region Import
                // One import declaration can yield several imports and aliases.
                case StatementType.Import:
                    foreach (var Import in ParseImport(Stream, Scope))
                        yield return Import;
                    break;
                #endregion
                #region Type
                // Null is possible after an error; PerformParse filters it out.
                case StatementType.Type:
                    yield return ParseType(Stream, Scope);
                    break;
                #endregion
                #region Assembly
                // Assembly blocks are kept as a single statement.
                case StatementType.Assembly:
                    // ShouldParseScope returns false for these, so their bodies are not parsed.
                    yield return new AssemblyStatement(Scope, Stream);
                    break;
                #endregion
                #region Empty
                // An empty statement holds a position in the scope.
                case StatementType.Empty:
                    yield return new EmptyStatement(Scope, Stream);
                    break;
                #endregion
                // None and any other type reach here and yield nothing.
                default:
                    NotifyError(Stream.GetFullSpan(), Scope, "Internal Error. Did not know how to parse statement of type '" + Type + "'.");
                    break;
            }
        }

        /// <summary>
        /// Parses an expression statement. If a '(' preceded by a keyword from
        /// BasicIdentifiers.ImplicitScopeKeywords appears, the keyword and its parenthesized part
        /// become one statement. With a following '{' or end, it yields that statement and then
        /// parses the parentheses fully; otherwise the rest, as in 'if (a) doSomething();', becomes
        /// an implicit scope owned by the statement. Only the first such keyword is handled.
        /// Without one, the whole segment is a single statement. Work after a yield runs only if
        /// the caller keeps enumerating; a FirstOrDefault stops at the yielded statement.
        /// </summary>
        private static IEnumerable<IStatement> ParseExpression(IScope Scope, TokenStreamSegment Stream)
        {
            Token Current;
            // When not at the segment's start, a new segment is built that begins at the current
            // token, so positions below start from zero.
            if (Stream.Position != 0)
            {
                // The new segment starts at the absolute index Stream.Start + Stream.Position and
                // keeps the remaining Count - Position tokens.
                Stream = new TokenStreamSegment(Stream.Stream, Stream.Position + Stream.Start, Stream.Count - Stream.Position);
            }
            // Scans to the end of the statement looking for a keyword followed by '('.
            foreach (var item in Stream.ReadUntilEndStatement(false, Scope))
            {
                Current = item;
                // Only opening parentheses can follow the keywords that open implicit scopes.
                if (Current.IsSymbolWithValue("("))
                {
                    // The token before '(' skipping comments, such as if in 'if (a)'.
                    Token Previous = Stream.LookAheadWithSkip(-1, Scope);
                    // Saved before Match moves the stream.
                    int CurrentPos = Stream.Position;
                    // Only the listed keywords open an implicit scope; other calls stay ordinary
                    // expressions.
                    if (Previous != null && BasicIdentifiers.ImplicitScopeKeywords.Contains(Previous.Value))
                    {
                        // Consumes the parenthesized group; PreExpression holds its inside.
                        var PreExpression = ParseHelper.Match(Stream, Scope);
                        // From the segment's start through the closing parenthesis, for example
                        // 'if (a)'.
                        var ImplicitExpression = new TokenStreamSegment(Stream.Stream, Stream.Start, Stream.Position);
                        // This statement stands for the keyword and its condition.
                        var Statement = new ExpressionStatement(Scope, ImplicitExpression);
                        // In the case of...
                        //
                        //  if (Foo)
                        //
                        // We can simply parse the expression, and move merrily on our way
                        Stream.SkipComments(1);
                        // What follows the ')' decides between the two shapes.
                        Token Current2 = Stream.Current();
                        // A '{' body or nothing at all: the body, if any, is handled later by
                        // PerformParse as a block.
                        if (Current2.TokenType == TokenType.EndOfFile || Current2.IsSymbolWithValue("{"))
                        {
                            // Yielded first, then the condition's contents are parsed in the
                            // current scope.
                            yield return Statement;
                            // Here, we need to parse the expression.
                            PerformParse(ParseStyle.Full, Scope, PreExpression);
                        }
                        else
                        {
                            // For situations like...
                            //
                            //  if (a) doSomething();
                            //
                            // We need to wrap the entire thing in an implicit scope.
                            // This allows it to be able to parse differently, later.
                            var RestOfScope = ReadUntil(Stream, Scope, null, TokenType.EndOfFile, true, true, false);
                            // The statement after ')' becomes the body of a new, non-block scope
                            // under the current one.
                            var oScope = PushScope(Statement, RestOfScope, Scope, false);
                            // Points the statement at the scope it opens, overriding the parent
                            // scope that PushScope set.
                            Statement.Scope = oScope;
                            // Yield before parsing the body, so the statement reaches the caller
                            // first.
                            yield return Statement;
                            // The implicit body is parsed fully, whatever style the outer parse
                            // uses.
                            PerformParse(ParseStyle.Full, oScope, oScope.Tokens);
                            // The condition is parsed inside the new scope too.
                            PerformParse(ParseStyle.Full, oScope, PreExpression);
                        }
                        // After an implicit scope the stream must be at ';', '{', ':' or the end.
                        if (!Stream.Current().IsSymbolWithValue(";") && !Stream.Current().IsSymbolWithValue("{") && !Stream.Current().IsSymbolWithValue(":") && Stream.Current().TokenType != TokenType.EndOfFile)
                        {
                            // The leftover tokens are consumed and their whole span is reported.
                            NotifyError(ReadUntil(Stream, Scope, null, TokenType.EndOfFile, true, true, false).GetFullSpan(), Scope, "Expected end of statement following implicit scope.");
                        }
                        // Stops here, so the final yield below is skipped and only one implicit
                        // scope is produced.
                        yield break;
                    }
                }
            }
            // No implicit-scope keyword: the segment is a single expression statement.
            yield return new ExpressionStatement(Scope, Stream);
        }

        #endregion

        #region Helpers
        /// <summary>
        /// True when trimmed doc text starts with ditto, ignoring case, and no letter follows
        /// before the first newline. 'ditto' and 'Ditto.' are true, 'dittos' is false, and
        /// 'ditto\nMore' is true because the scan stops at the newline.
        /// </summary>
        private static bool IsDitto(string DocText)
        {
            // Text not beginning with ditto is never a ditto.
            if (!DocText.StartsWith("ditto", StringComparison.CurrentCultureIgnoreCase))
                return false;
            // Scanning starts right after the five letters of ditto.
            for (int i = "ditto".Length; i < DocText.Length; i++)
            {
                // A letter here means a longer word such as dittos.
                if (char.IsLetter(DocText[i])) return false;
                if (DocText[i] == '\n') return true;
            }
            return true;
        }

        private static string FixDocComment(string DocText)
        {
            // '\0' stays as the marker when the text does not start with '/', so no line-prefix is
            // stripped.
            char CommentChar = '\0';
            // The second character, '/', '*' or '+', is the one repeated at line starts.
            if (DocText[0] == '/')
            {
                CommentChar = DocText[1];
                DocText = DocText.Substring(3);
            }
            // A comment holding only markers produces no text.
            if (string.IsNullOrWhiteSpace(DocText))
                return "";
            // Block comments end in '/', preceded by their closing character.
            if (DocText[DocText.Length - 1] == '/')
                DocText = DocText.Substring(0, DocText.Length - 2);
            // Lines are handled one at a time so each leading marker can be removed.
            var AllLines = DocText.Split('\n');
            for (int j = 0; j < AllLines.Length; j++)
            {
                var Trm = AllLines[j].Trim();
                // Only the leading marker is removed; text before it on the line is dropped with
                // it.
                if (Trm.Length > 0 && Trm[0] == CommentChar)
                {
                    AllLines[j] = AllLines[j].Substring(AllLines[j].IndexOf(CommentChar) + 1);
                }
            }
            DocText = string.Join("\n", AllLines);
            return DocText;
        }

        /// <summary>
        /// Decides whether a block opened after ParentStatement is a block scope. ':' always is, as
        /// in 'private:'. Otherwise the parent's tokens are scanned from the start, skipping
        /// bracketed groups: modifiers alone, as in 'private { }' or 'extern(C) { }', static if and
        /// version make it a block scope, as does a type declaration with no name. 'void f() { }'
        /// is not.
        /// </summary>
        private static bool IsBlockScope(IStatement ParentStatement, char FirstChar)
        {
            // A ':' after modifiers applies them to the rest of the scope, which is always a block
            // scope.
            if (FirstChar == ':')
                return true;

            // Works on a clone so the parent statement's own token position is not disturbed.
            var pBackTokens = (TokenStreamSegment)ParentStatement.Tokens.Clone();
            pBackTokens.Position = 0;
            // HadModifier and HadNonModifierData record what kind of tokens the parent's header
            // holds.
            bool HadModifier = false;
            bool HadNonModifierData = false;
            // Iterates the parent statement's tokens up to its end.
            foreach (var token in pBackTokens.ReadUntilEndStatement(false, ParentStatement.Scope))
            {
                bool Open;
                // Brackets are skipped as whole groups so their contents are not classified.
                if (ParseHelper.IsTokenNesting(token, out Open))
                {
                    // Here, unlike the Parse loop, we need to depend on a correct nesting.
                    if (!Open)
                    {
                        // A closer with no opener makes the parent malformed, so it is not treated
                        // as a block.
                        NotifyError(ParentStatement.Span, ParentStatement.Scope, "Did not expect the '" + token.Value + "' symbol, as it closes an unopened brace.");
                        return false;
                    }
                    // Match it. In the case of nested scopes, this will ensure that they are ignored.
                    ParseHelper.Match(pBackTokens, ParentStatement.Scope);
                    // Step back so the loop's advance lands on the token after the group.
                    pBackTokens.Position -= 1;
                }
                else
                {
                    // Modifiers are noted, and the scan continues past them.
                    if (token.TokenType == TokenType.Modifier)
                        HadModifier = true;
                    else if (token.TokenType == TokenType.Keyword && token.Value == "if" && pBackTokens.LookAhead(-1, true).ValueOrDefault() == "static")
                        return true;
                    else if (token.TokenType == TokenType.Keyword && token.Value == "version")
                        return true;
                    else
                    {
                        // The first token that is not a modifier, static if or version settles it
                        // as a declaration with its own body.
                        HadNonModifierData = true;
                        break; // Non-modifier data
                    }
                }
            }
            // Only modifiers, possibly with bracketed arguments, form an attribute block.
            if (HadModifier && !HadNonModifierData)
                return true;

            // An anonymous struct, union or enum shares its members with the enclosing scope.
            if (ParentStatement is TypeDeclarationStatement && string.IsNullOrWhiteSpace(((TypeDeclarationStatement)ParentStatement).GetName()))
                return true;

            return false;
        }
        #endregion

        #region Main Parse Loop
        /// <summary>
        /// Main loop: reads a segment's tokens and builds statements and scopes in Scope. Fragments
        /// are classified and parsed into a pending list; at a statement end doc text is attached
        /// to them. Then ';' appends them to Scope, while '{' or ':' pushes a new scope owned by
        /// the first pending statement and recurses into it if ShouldParseScope allows.
        /// Parenthesized and bracketed groups are skipped whole. Whatever is pending at the end is
        /// appended too.
        /// </summary>
        private static void PerformParse(ParseStyle Style, IScope Scope, TokenStreamSegment Stream)
        {
            #region Initializers
            // DocText gathers doc comments since the last statement end; PrevText keeps the last
            // batch so ditto can reuse it.
            string DocText = "", PrevText = "";
            List<IStatement> Statements = new List<IStatement>();
            #endregion

            // Iterates the segment's tokens.
            foreach (var Current in Stream.ReadUntilMatch(null, TokenType.Symbol, 1, true))
            {
                // A null value is treated as empty so nextChar below has a value.
                string Value = Current.Value ?? "";
                // nextChar is the first character of the current token's text, or '\0' if it has
                // none.
                char nextChar = Value.Length > 0 ? Value[0] : '\0';

                switch (Current.TokenType)
                {
                    // Symbols only matter when they end a statement.
                    case TokenType.Symbol:
                        // Other symbols, such as operators inside an expression, are skipped.
                        if (!ParseHelper.IsStatementEnd(Stream, Scope))
                            continue;

                        #region Comment Fixup
                        // Statements never holds null elements, since fragments are filtered when
                        // added.
                        if (Statements.FirstOrDefault() == null) Statements.Clear();
                        // A ditto comment means 'same docs as the previous declaration'.
                        if (IsDitto(DocText.Trim()))
                        {
                            // The difference counts leading whitespace: for '  ditto\r\n', TrimEnd
                            // gives 7 characters and Trim 5, so 2, and removing 5 + 2 characters
                            // strips '  ditto'.
                            int SpaceBefore = DocText.TrimEnd().Length - DocText.Trim().Length;
                            DocText = PrevText + "\r\n" + DocText.Remove(0, "ditto".Length + SpaceBefore);
                        }
                        // Every statement pending since the last end gets the same doc text, so
                        // 'int a, b;' documents both.
                        foreach (var s in Statements)
                            ((BasicStatement)s).SetDocText(DocText.TrimEnd());
                        // Kept even when empty, so a ditto after an undocumented declaration
                        // copies empty text.
                        PrevText = DocText;
                        DocText = "";
                        #endregion

                        #region Block Scopes
                        // Both '{' and ':' open a new scope that ends the pending statement.
                        if (nextChar == '{' || nextChar == ':')
                        {
                            // The first pending statement owns the new scope; others pending with
                            // it are cleared below.
                            var ParentStatement = Statements.FirstOrDefault();
                            // A bare '{ }' gets a zero-length EmptyStatement at the current
                            // position as its owner.
                            if (ParentStatement == null)
                                ParentStatement = new EmptyStatement(Scope, new TokenStreamSegment(Stream.Stream, Stream.Start + Stream.Position, 0));
                            // Consumes the block and returns its inner tokens, which become the
                            // new scope's tokens.
                            TokenStreamSegment BlockScope = ParseHelper.Match(Stream, Scope);
                            var BlockSpan = BlockScope.GetFullSpan();

                            // Get the block scope type.
                            bool IsBlockScope = Parser.IsBlockScope(ParentStatement, nextChar);

                            // Push new scope
                            var NewScope = PushScope(ParentStatement, BlockScope, Scope, IsBlockScope);
                            // PushScope first sets the statement's Scope to the enclosing scope;
                            // this points it at the scope the statement opens.
                            if (ParentStatement != null)
                                ((BasicStatement)ParentStatement).Scope = NewScope;

                            // Reset
                            Statements.Clear();

                            // Parse it
                            if (ShouldParseScope(NewScope, Style))
                                PerformParse(Style, NewScope, BlockScope);

                            // Match left Stream after the closing brace; step back so the loop's
                            // advance lands on the next token.
                            Stream.Position -= 1;
                            continue;
                        }
                        #endregion

                        #region Reset Statements
                        // ';' ends a statement: pending statements are appended to Scope in order.
                        if (nextChar == ';')
                        {
                            AppendStatements(Statements, Scope);
                            Statements.Clear();
                            continue;
                        }
                        #endregion

                        #region Direct Matching
                        // Parenthesized and bracketed groups are skipped whole, so what is inside
                        // does not end statements in this scope.
                        if (nextChar == '(' || nextChar == '[')
                        {
                            ParseHelper.Match(Stream, Scope);
                            continue;
                        }
                        #endregion

                        // Other statement-end symbols fall through with nothing done.
                        break;
                    // Comments never form statements.
                    case TokenType.Comment:
                        #region Doc Comment
                        if (IsDocComment(Value))
                        {
                            string CommentText = Value;
                            CommentText = FixDocComment(CommentText);
                            // Each comment is trimmed and ends with '\r\n', so several doc
                            // comments in a row build multi-line text.
                            DocText = DocText + CommentText.TrimEnd() + "\r\n";
                        }
                        // A comment never ends or starts a statement.
                        continue;
                        #endregion
                     
                    // There may be a case where we want another skipping perform or skip for these
                    // (or better yet, a Flags enum to allow skipping them, like in comments).

                    // Switch is designed to be evaluative, however. catch all other non-fragments
                    default:
                        #region Statement Fragment
                        // Classifies without moving Stream, so the fragment read below starts at
                        // the same token.
                        var FragmentType = GetStatementType(Stream, Scope);
                        // None means classification failed and the error is already reported; the
                        // token is passed over.
                        if (FragmentType != StatementType.None)
                        {
                            // With no value and EndOfFile as type, ReadUntil returns everything up
                            // to the statement end without reporting an error.
                            var Fragment = ReadUntil(Stream, Scope, null, TokenType.EndOfFile, true);
                            // Runs the type-specific parser to completion.
                            var FragmentStatements = ReadStatements(Scope, FragmentType, Fragment).ToArray();
                            // Nulls from parsers that gave up after an error are dropped.
                            Statements.AddRange(FragmentStatements.Where(p => p != null));
                            // Each statement gets its references and inherited attributes right
                            // away.
                            foreach (var x in FragmentStatements)
                                if (x != null)
                                    ApplyReferencesAndAttributes(x, Scope);

                            // Step back so the loop's advance lands just after the fragment.
                            Stream.Position -= 1;
                        }
                        #endregion
                        // Non-symbol tokens never end a statement by themselves.
                        break;
                }
            }
            // Statements with no closing ';' at the end of the segment, such as the last one in a
            // block, are still appended.
            if (Statements.Count > 0)
            {
                AppendStatements(Statements, Scope);
                Statements.Clear();
            }
        }

        private static bool IsDocComment(string Comment)
        {
            // The second character must be '/', '*' or '+', and the third must match it.
            if (Comment.Length > 3 && Comment[0] == '/' && (Comment[1] == '/' || Comment[1] == '*' || Comment[1] == '+'))
                return Comment[1] == Comment[2];
            return false;
        }

        /// <summary>
        /// Reads template arguments after a '!': either a parenthesized group, as in '!(int,
        /// string)', or a single token, as in '!int', and returns the span of those tokens. The
        /// caller prefixes the '!' itself, so 'Foo!(int)' is built as Foo, then '!', then this
        /// span's text.
        /// </summary>
        private static ScopeSpan ReadTemplateArguments(TokenStreamSegment Stream, IScope Scope)
        {
            // Form 1: !( args )
            // Form 2: !arg  (like, !int)
            Stream.SkipComments(1);
            // The '!' is optional here, so this also works from the token after it.
            if (Stream.Current().Value == "!")
                Stream.Position += 1;

            Stream.SkipComments(1);
            // init marks the first argument token; the returned span starts here.
            int init = Stream.Position;
            var token = Stream.Current();
            // A group is matched as a whole, commas and nesting included.
            if (token.Value == "(")
            {
                ParseHelper.Match(Stream, Scope);
            }
            else
            {
                // A single-token argument takes exactly one token.
                Stream.Position += 1;
            }
            // init is relative to the segment, so Start is added to give an absolute index into
            // the stream.
            return new TokenStreamSegment(Stream.Stream, init + Stream.Start, (Stream.Position - init)).GetFullSpan();
        }

        /// <summary>
        /// True when every top-level token of the statement is a modifier, as in 'private' or
        /// 'extern(C)', since bracketed groups are skipped; also true when it has no tokens. Such
        /// statements only contribute attributes to the scope they open.
        /// </summary>
        private static bool IsEmptyOrAttributeStatement(IStatement Statement)
        {
            // A clone keeps the statement's own token position unchanged.
            var pBackTokens = (TokenStreamSegment)Statement.Tokens.Clone();
            pBackTokens.Position = 0;
            // Iterates the statement's tokens up to its end.
            foreach (var token in pBackTokens.ReadUntilEndStatement(false, Statement.Scope))
            {
                bool Open;
                // Brackets are skipped as whole groups.
                if (ParseHelper.IsTokenNesting(token, out Open))
                {
                    // Here, unlike the Parse loop, we need to depend on a correct nesting.
                    if (!Open)
                    {
                        NotifyError(Statement.Span, Statement.Scope, "Did not expect the '" + token.Value + "' symbol, as it closes an unopened brace.");
                        return false;
                    }
                    // Match it. In the case of nested scopes, this will ensure that they are ignored.
                    ParseHelper.Match(pBackTokens, Statement.Scope);
                    pBackTokens.Position -= 1;
                }
                else if (token.TokenType != TokenType.Modifier)
                {
                    // Any other token, such as a keyword or identifier, means the statement
                    // declares something.
                    return false;
                }
            }
            // Only modifiers, or nothing at all.
            return true;
        }

        /// <summary>
        /// Decides whether a new modifier replaces an existing one. Equal modifiers do; any two
        /// protection levels do, so Private and Public conflict; and Abstract, Final and Static
        /// conflict with each other. Const against Public does not.
        /// </summary>
        private static bool OverwritesExisting(Modifier New, Modifier Existing)
        {
            // Equal modifiers never coexist.
            if (New == Existing)
                return true;

            // Protection attributes replace each other.
            if ((ProtectionModifiers & (long)New) == (long)New && (ProtectionModifiers & (long)Existing) == (long)Existing)
                return true;

            // Abstract, Final and Static are treated as one mutually exclusive group.
            if ((New == Modifier.Abstract || New == Modifier.Final || New == Modifier.Static) &&
                (Existing == Modifier.Abstract || Existing == Modifier.Final || Existing == Modifier.Static))
                return true;

            // Everything else can coexist.
            return false;
        }

        /// <summary>
        /// Adds Attribute unless it conflicts with one already present. On conflict the first
        /// conflicting entry is replaced when DoOverwrites is true and kept otherwise, so inherited
        /// attributes never displace a statement's own ones, while attributes written on the
        /// statement do.
        /// </summary>
        private static void AppendAttribute(List<StatementAttribute> Attributes, StatementAttribute Attribute, bool DoOverwrites)
        {
            // Only the first conflicting entry is considered.
            for (int i = 0; i < Attributes.Count; i++)
            {
                if (OverwritesExisting(Attribute.Modifier, Attributes[i].Modifier))
                {
                    // The new attribute takes the old one's slot, keeping list order.
                    if (DoOverwrites)
                        Attributes[i] = Attribute;
                    return;
                }
            }
            // No conflict: appended at the end.
            Attributes.Add(Attribute);
        }

        /// <summary>
        /// Builds a statement's final attributes and references. It starts from the attributes it
        /// already has, adds those of every enclosing attribute-only scope from the innermost
        /// outward without overwriting, and adds a default protection if the statement had none of
        /// its own. It then scans the tokens: each identifier becomes a reference, and each
        /// top-level modifier is read as an attribute that overrides earlier ones. Under
        /// 'private:', 'int x;' keeps the inherited private, since the default public does not
        /// overwrite it.
        /// </summary>
        private static void ApplyReferencesAndAttributes(IStatement Statement, IScope Scope)
        {
            // The statement's own segment is rewound and read here, so its position ends at the
            // statement end.
            var Tokens = Statement.Tokens;
            // Reading always starts from the statement's first token.
            Tokens.Position = 0;
            var Attributes = new List<StatementAttribute>();
            // Only protection present on the statement itself counts; inherited protection is
            // handled by the no-overwrite rule.
            bool HasProtection = false;
            // Attributes is null on statements that have none yet.
            if (Statement.Attributes != null)
            {
                foreach (var attr in Statement.Attributes)
                {
                    // A bit shared with the protection mask means the statement already has a
                    // protection level.
                    if ((ProtectionModifiers & (long)attr.Modifier) != 0)
                        HasProtection = true;
                    Attributes.Add(attr);
                }
            }


            // Walks from the current scope up to the root; inner scopes are visited first, so
            // their attributes win.
            for (IScope pScope = Scope; pScope != null; pScope = pScope.Parent)
            {
                // Only scopes opened by modifier-only statements, such as 'static { }' or
                // 'public:', pass attributes down.
                if (IsEmptyOrAttributeStatement(pScope.ScopeStatement))
                {
                    foreach (var attr in pScope.ScopeStatement.Attributes)
                    {
                        AppendAttribute(Attributes, attr, false);
                    }
                }
            }

            // Add protection attributes if none were found. Overrides the cascading rule for
            // import -> public
            if (!HasProtection)
            {
                // Type, variable and method declarations at module level or directly in a type
                // default to public; imports default to private. Other statements, such as locals
                // in a method, get no default protection.
                if (Statement.StatementType != StatementType.Import &&
                    (Scope.GetDeclarationScope() == Scope.Root || Scope.GetDeclarationScope().ScopeStatement.StatementType == StatementType.Type)
                    && (Statement.StatementType & (StatementType.Type | StatementType.Variable | StatementType.Method)) != 0)
                    AppendAttribute(Attributes, new StatementAttribute(null, Modifier.Public), false);
                else if (Statement.StatementType == StatementType.Import)
                    AppendAttribute(Attributes, new StatementAttribute(null, Modifier.Private), false);
            }

            // Bracket depth; modifiers inside brackets, as in 'void f(ref int x)', belong to
            // parameters, not to the statement.
            int ControlFlowStack = 0;

            // Time to read the tokens
            foreach (var Token in Tokens.ReadUntilEndStatement(false, Scope))
            {
                // Every identifier, type names included, becomes a reference; none are resolved
                // here.
                if (Token.TokenType == TokenType.Identifier)
                {
                    // References are plain locations; nothing is looked up here.
                    var Reference = new Reference(Token.Location, ReferenceType.Reference);
                    Statement.AddReference(Reference); // Add to parent statement
                }
                else if (Token.TokenType == TokenType.Modifier && ControlFlowStack == 0)
                {
                    // Only known modifier or attribute names are read; the depth test above keeps
                    // bracketed ones out.
                    if (BasicIdentifiers.ModifiersSet.Contains(Token.Value) || BasicIdentifiers.AttributesSetNoPrefix.Contains(Token.Value))
                    {
                        // Reads the attribute at Tokens' current position, including a
                        // parenthesized argument.
                        var Attrib = ReadAttribute(Tokens, Scope);
                        // Special case for setting public for global variables, methods, structs, classes
                        // (if objects, variables, and methods are going to be added to the symbols list)
                        AppendAttribute(Attributes, Attrib, true);
                        // Step back so the loop's advance lands on the token after the attribute.
                        Tokens.Position -= 1;
                    }
                }
                else if (Token.TokenType == TokenType.Symbol)
                {
                    // Single-character brackets change the depth.
                    string val = Token.Value;
                    if (val.Length == 1)
                    {
                        char c = val[0];
                        // Openers raise the depth.
                        if (c == '(' || c == '[' || c == '{')
                            ControlFlowStack++;
                        else if (c == ')' || c == ']' || c == '}')
                        {
                            // Closers lower it; going below zero means more closers than openers.
                            ControlFlowStack--;
                            if(ControlFlowStack < 0)
                                NotifyError(Token.Location, Scope, "Found too many brace closes compared to opens.");
                        }
                    }
                }
            }

            ((BasicStatement)Statement).Attributes = Attributes.ToArray();
        }

        /// <summary>
        /// Returns the fully qualified text corresponding to the identifier at the current position
        /// in the tokens directed by the specified TokenEnumerator for the module specified.
        /// </summary>
        /// <param name="Stream">Tokens to read</param>
        /// <param name="Scope">IScope in which the tokens exist.</param>
        /// <returns>The fully qualified text, with optional template parameters, dots included.</returns>
        public static string ReadQualifiedIdentifier(TokenStreamSegment Stream, IScope Scope, int MaxPos = -1)
        {
            // Same reading as the overload below, discarding the span.
            ScopeSpan _;
            return ReadQualifiedIdentifier(Stream, Scope, out _, MaxPos);
        }

        /// <summary>
        /// Returns the fully qualified text corresponding to the identifier at the current position
        /// in the tokens directed by the specified TokenEnumerator for the module specified.
        /// </summary>
        /// <param name="Stream">Tokens to read.</param>
        /// <param name="Scope">Scope in which the tokens exist.</param>
        /// <param name="Span">The location in which the identifier was discovered and resides.</param>
        /// <param name="MaxPos">Last position to read, or -1 to read without limit.</param>
        /// <returns>The fully qualified text, with optional template parameters, dots included.</returns>
        public static string ReadQualifiedIdentifier(TokenStreamSegment Stream, IScope Scope, out ScopeSpan Span, int MaxPos = -1)
        {
            // Reads a qualified name or type from the current token and stops at the first token
            // that cannot extend it, leaving Stream there. It joins identifiers after '.',
            // function or delegate after a space, a leading typeof, '*', '&', '...', '!' template
            // arguments and bracketed suffixes. For 'Foo!(int).Bar* p' it returns 'Foo!(int).Bar*'
            // and stops on p. For 'int foo(int a)' read from foo it returns foo and stops on '(',
            // which is how ParseMethod finds the parameter list. Span covers the tokens read.
            int Positio = Stream.Position;
            string Identifier = "";

            Token Current;
            // Stops at the end of the segment if nothing else ends the name.
            while ((Current = Stream.Current()).TokenType != TokenType.EndOfFile)
            {
                switch (Current.TokenType)
                {
                    // Two identifiers in a row end the name, so 'int x' returns int.
                    case TokenType.Identifier:
                        #region Identifier
                        // We cannot qualify two sequential identifiers as implied below.
                        if (Identifier == "" || Stream.LookAhead(-1, true).ValueOrDefault() == ".")
                        {
                            // The first identifier, or one after a '.', extends the name.
                            Identifier += Current.Value;
                        }
                        else if (Current.Value == "function" || Current.Value == "delegate")
                        {
                            // 'void function' and 'int delegate' keep the keyword, separated by a
                            // space.
                            Identifier += " " + Current.Value;
                        }
                        else
                            goto Finish;
                        break;
                        #endregion
                    // Only typeof at the very start may begin a name.
                    case TokenType.Keyword:
                        #region Keyword
                        // Allow typeof
                        if (Identifier == "" && Current.Value == "typeof")
                        {
                            // typeof is taken as text; its parenthesized argument is picked up by
                            // the bracket case.
                            Identifier += Current.Value;
                            break;
                        }
                        else
                            goto Finish;
                        #endregion
                    // Symbols either extend the name or end it.
                    case TokenType.Symbol:
                        #region Symbol
                        // Sym is the symbol text the inner switch classifies.
                        string Sym = Current.Value;
                        switch (Sym)
                        {
                            // Pointer and reference markers extend a type, as in 'int**'.
                            case "*":
                            case "&":
                                // This we can qualify, since it's a pointer/reference symbol. Or part of an && (&) or ** (*).
                                int CurrentPos = Stream.Position;
                                // Position is moved backward in this loop, and the finally block
                                // restores it.
                                try
                                {
                                    for (int x = Stream.Position - 1; x >= 0; x--)
                                    {
                                        Stream.Position = x;
                                        Token Previous = Stream.Current();
                                        if (Previous.TokenType == TokenType.Symbol)
                                        {
                                            string Value = Previous.Value;
                                            if (Value.Length == 1)
                                            {
                                                char PrevChar = Value[0];
                                                if (PrevChar != '*' && PrevChar != '&')
                                                {
                                                    if (PrevChar == '=' || PrevChar == '}' || PrevChar == ':')
                                                        break; // If we've hit the end of the current statement, it isn't a pointer or reference.
                                                    if (ParseHelper.IsBrace(PrevChar))
                                                    {
                                                        bool Open = ParseHelper.IsClosingBrace(PrevChar).Value;
                                                        if(!Open)
                                                            break;
                                                        ParseHelper.Match(Stream, Scope);
                                                        x = Stream.Position + 1;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    Stream.Position = CurrentPos;
                                }
                                // Added to the name after the backward scan.
                                Identifier += Current.Value;
                                break;
                            // A variadic marker such as 'T...' stays part of the name.
                            case "...":
                                // Template argument vardict.
                                Identifier += "...";
                                break;
                            // A dot lets the next identifier join the name.
                            case ".":
                                // Separator, so we can qualify the next identifier
                                Identifier += '.';
                                break;
                            // Template arguments, unless what follows shows '!' is an operator.
                            case "!":
                                // Template argument
                                var Next = Stream.Peek(true);
                                // 'x !is null' stops here: a keyword after '!' other than true,
                                // false or null means a negated operator, not template arguments.
                                if (Next.TokenTypeOrDefault() == TokenType.Keyword && Next.Value != "true" && Next.Value != "false" && Next.Value != "null")
                                    goto Finish;

                                // Reads '(args)' or a single token.
                                var TArgs = ReadTemplateArguments(Stream, Scope);
                                Identifier += '!';
                                // The arguments are kept as their source text.
                                Identifier += TArgs.GetText();
                                // Yeah, that means we may possibly have two back-to-back template arguments, so set us up for when it happens...
                                Stream.Position -= 1;
                                break;
                            // Bracketed suffixes such as 'int[]', 'typeof(x)' or 'const(int)'.
                            case "[":
                            case "(":
                            case "{":
                                // Template function-style prefixes. (like, typeof(x))
                                var UPS = Stream.Position;
                                // The token before the group decides whether a '(' is part of a
                                // type or a call or parameter list.
                                var Before = Stream.LookAheadWithSkip(-1, Scope);
                                // Consumes the group and keeps the span of its contents.
                                var Inside = ParseHelper.Match(Stream, Scope).GetFullSpan();
                                Stream.SkipComments(1);
                                var PostBrack = Stream.Current();
                                // '[' always extends the name, and a '.' after the group, as in
                                // 'Foo(x).Bar', does too.
                                if (PostBrack.Value != "." && Sym != "[" && Before != null) // There's where the dot is
                                {
                                    string BeforeValue = Before.Value;
                                    // A plain identifier or other non-symbol before '(' or '{',
                                    // other than a type modifier, function, delegate or typeof,
                                    // means the group is not part of this name.
                                    if (Before.TokenType != TokenType.Symbol && !BasicIdentifiers.TypeModifiers.Contains(BeforeValue) &&
                                        BeforeValue != "function" && BeforeValue != "typeof" && BeforeValue != "delegate")
                                    {
                                        // Go on our happy way
                                        Stream.Position = UPS;
                                        // Restores Stream to the opening bracket so the caller
                                        // sees the '('.
                                        goto Finish; // Not qualified. There're are two starts in a row.
                                    }
                                }
                                // The group is rebuilt as opener, contents and matching closer.
                                Identifier += Sym[0];
                                Identifier += Inside.GetText();
                                // GetMatchingDelimiter supplies the closer for the opener, for
                                // example ']' for '['.
                                Identifier += ParseHelper.GetMatchingDelimiter(Sym[0]);
                                // Offsets the Position += 1 at the end of the loop so the next
                                // token is not skipped.
                                Stream.Position -= 1; // Reset to opening brace.
                                break;
                            default: // We can't qualify this more, so ignore whatever it was.
                                goto Finish;
                        }
                        break;
                        #endregion
                    // A literal can only form a whole 'name' by itself, as in a template argument
                    // like '!3'.
                    case TokenType.StringLiteral:
                    case TokenType.CharacterLiteral:
                    case TokenType.Number:
                        #region Others
                        // A literal after other text ends the name.
                        if (Identifier == "")
                            Identifier += Current.Value;
                        else
                            goto Finish;
                        #endregion
                        break;
                    // Comments inside a name are passed over.
                    case TokenType.Comment:
                        Stream.Advance();
                        continue;
                    default:
                        goto Finish;
                }
                // Shared advance for every case that extended the name.
                Stream.Position += 1;
                // MaxPos of -1 means no limit; otherwise reading stops once Position passes it.
                if (Stream.Position > MaxPos && MaxPos != -1)
                    goto Finish;
            }

        // Every path that ends the name arrives here with Stream on the first token not taken.
        Finish:
            int Finish = Stream.Position;
            // When nothing was consumed the span still covers the starting token, so it is never
            // empty.
            if (Positio == Finish) Finish++;
            var Start = Stream[Positio];
            var Last = Stream[Finish - 1];
            // The span runs from the first token's start to the last consumed token's end, in the
            // scope's text.
            Span = new ScopeSpan(Scope.Span, Start.Location.Start, Last.Location.End);
            if (Identifier.Length > 1)
            {
                // A trailing '.', as in 'std.', is reported, while a '...' ending is allowed.
                if (Identifier[Identifier.Length - 1] == '.' && !Identifier.EndsWith("..."))
                    NotifyError(Stream.Current().Location, Scope, "Expected identifier to proceed '.' token.");
            }

            return Identifier;
        }

        /// <summary>
        /// Parses 'module a.b;' into a ModuleStatement holding the dotted name, for example
        /// std.stdio. Returns null after an error when no identifier follows the keyword.
        /// </summary>
        private static IStatement ParseModule(TokenStreamSegment Stream, IScope Scope)
        {
            // Moves Stream past the module keyword.
            ReadUntil(Stream, Scope, "module", TokenType.Keyword, true, true, false);
            // The name must start with an identifier.
            if (Stream.Current().TokenType != TokenType.Identifier)
            {
                NotifyError(Stream.Current().Location, Scope, "Expected identifier following module. Example: 'module std.stdio'.");
                return null;
            }
            
            // The whole dotted name is read as one piece of text.
            var Ident = ReadQualifiedIdentifier(Stream, Scope);
            return new ModuleStatement(Ident, Scope, Stream);
        }

        private static IEnumerable<ScopeSpan> ReadCommaSeparatedIdentifiers(TokenStreamSegment Stream, IScope Scope)
        {
            bool Any = false;
            Stream.SkipComments(1);
            // Continues while a comma follows the previous name.
            while (!Any || Stream.Current().IsSymbolWithValue(","))
            {
                if (Any)
                    Stream.Advance();
                else Any = true;

                ScopeSpan Result;
                // Each name is yielded as the span of its tokens.
                ReadQualifiedIdentifier(Stream, Scope, out Result);
                Stream.SkipComments(1);
                yield return Result;
            }
        }

        /// <summary>
        /// Appends statements to the parent scope in their source order.
        /// </summary>
        private static void AppendStatements(List<IStatement> Statements, IScope Parent)
        {
            foreach (var Statement in Statements)
                Parent.AppendStatement(Statement);
        }

        /// <summary>
        /// Creates the scope for a block owned by ScopeStatement and attaches it to Parent. A
        /// declaration scope with a non-blank name also registers its statement in the parent's
        /// symbol table. Method parameters and template parameters are given the new scope as
        /// owner, so in 'void f(int a) { }' the parameter a belongs to f's body scope.
        /// </summary>
        private static Scope PushScope(IStatement ScopeStatement, TokenStreamSegment Segment, IScope Parent, bool IsBlockScope)
        {
            ((BasicStatement)ScopeStatement).Scope = Parent;
            // The new scope keeps the block's tokens and the block-scope flag.
            Scope NewScope = new Scope(ScopeStatement, Parent, Segment, IsBlockScope);
            // Adds the new scope as a child of Parent.
            Parent.AppendScope(NewScope);

            // Anonymous and non-declaring scopes are not added as symbols.
            if (NewScope.IsDeclarationScope() && !string.IsNullOrWhiteSpace(NewScope.GetName()))
            {
                Parent.Symbols.AddSymbol(ScopeStatement);
            }

            // Parameter Tricks 1
            if (ScopeStatement is MethodDeclarationStatement)
            {
                // Runtime parameters are re-owned by the method's body scope.
                var sM = (MethodDeclarationStatement)ScopeStatement;
                // Get method parameters
                foreach (var x in sM.GetParametersInternal())
                {
                    x.SetOwner(NewScope);
                }
            }
            // Parameter Tricks 2
            if(ScopeStatement is ITemplated) {
                // Template parameters are re-owned too, for any templated statement, not only
                // methods.
                var sM = (ITemplated)ScopeStatement;
                // Get method parameters
                if (sM.IsTemplate)
                {
                    foreach (var x in sM.TemplateParameters.Parameters)
                    {
                        x.SetOwner(NewScope);
                    }
                }
            }
            return NewScope;
        }

        /// <summary>
        /// Reports a parse error against the root module of Scope, so errors from nested scopes
        /// land on the file being parsed.
        /// </summary>
        private static void NotifyError(ScopeSpan Span, IScope Scope, string Description)
        {
            // Scope.Root is the module at the top of the scope chain.
            Module M = Scope.Root;
            ParsingErrorNotifier.NotifyError(M, Span, Description);
        }

        /// <summary>
        /// Reads an Identifier as an attribute from the current position.
        /// </summary>
        /// <param name="Stream">TokenStreamSegment to draw from.</param>
        /// <param name="Scope">Scope in which the tokens exist.</param>
        /// <returns>A new StatementAttribute instance.</returns>
        private static StatementAttribute ReadAttribute(TokenStreamSegment Stream, IScope Scope)
        {
            // Reads one attribute from the current token: the name must be in
            // BasicIdentifiers.ModifiersSet or AttributesSetNoPrefix, or ArgumentException is
            // thrown. Names written with '@', or found in the no-prefix set, get an '@' prefix
            // before being mapped by ParseHelper.ParseModifier. A parenthesized argument after the
            // name becomes the parameter text, and empty parentheses give null.
            Stream.SkipComments(1);

            // Form 1: @identifier, simple identifier
            // Form 2: @(identifier)
            // Form 3: identifier, simple identifier
            // Form 4: identifier(identifier)
            var Current = Stream.Current();
            // The token before the name shows whether it was written as '@name'.
            var Before = Stream.LookAheadWithSkip(-1, Scope);
            string Identifier = Current.Value;

            // Callers check the same two sets before calling, so this throw only fires on misuse.
            if (!BasicIdentifiers.ModifiersSet.Contains(Identifier) && !BasicIdentifiers.AttributesSetNoPrefix.Contains(Identifier))
                throw new ArgumentException("The TokenStream did not contain an attribute at the current position.");

            // Both '@name' and a bare name from the no-prefix set resolve to the same '@name'
            // modifier text.
            if (Before.IsSymbolWithValue("@") || BasicIdentifiers.AttributesSetNoPrefix.Contains(Identifier))
                Identifier = '@' + Identifier;

            // Step past the name to look for an argument list.
            Stream.Position += 1;
            Stream.SkipComments(1);
            var Current2 = Stream.Current();
            string ParameterText = null;
            // Only a '(' directly after the name, comments aside, starts an argument.
            if (Current2.TokenTypeOrDefault() == TokenType.Symbol && Current2.Value == "(")
            {
                var ParameterTokens = ParseHelper.Match(Stream, Scope);
                // Empty parentheses leave the parameter null.
                if (ParameterTokens.Equals(TokenStreamSegment.Empty))
                {
                   // Allow Overrides to null.
                   ParameterText = null;
                }
                else
                {
                    ParameterText = ParameterTokens.GetFullSpan().GetText();
                }
            }
            // The final text, with any '@' prefix added, decides the Modifier value.
            var Modifier = ParseHelper.ParseModifier(Identifier);
            return new StatementAttribute(ParameterText, Modifier);
        }

        /// <summary>
        /// Scans to the first token whose type shares a bit with Type and, if Value is given, whose
        /// text matches it exactly. Opening brackets are skipped as whole groups. On a match,
        /// Stream moves past it and the segment runs from the start through the match, or up to it
        /// if IncludeEnd is false: ReadUntil(",") on 'a, b' without the end gives 'a' and leaves
        /// Stream on b. With EndOfFile and no value it returns everything up to the statement end.
        /// Otherwise, not finding the token reports an error and returns an empty segment, unless
        /// AllowNotFound, which returns the rest.
        /// </summary>
        private static TokenStreamSegment ReadUntil(TokenStreamSegment Stream, IScope Scope, string Value, TokenType Type, bool SkipNested = true, bool IncludeEnd = true, bool AllowNotFound = false)
        {
            // The returned segment always begins here.
            int StartPosition = Stream.Position;
            // Only tokens up to the end of the current statement are searched.
            foreach (var Tok in Stream.ReadUntilEndStatement(false, Scope))
            {
                // TokenType is tested as bit flags, so Type can name several kinds at once.
                if ((Tok.TokenType & Type) == 0 || (Value != null && !string.Equals(Tok.Value, Value, StringComparison.InvariantCulture)))
                {
                    if (Tok.TokenType == TokenType.Symbol)
                    {
                        string Symbol = Tok.Value;
                        if (Symbol.Length == 1 && ParseHelper.IsBraceExcludingAttribute(Symbol[0]))
                        {
                            // IsClosingBrace returns true for closers, so only openers are matched
                            // and skipped; a stray closer is passed over.
                            bool Open = ParseHelper.IsClosingBrace(Symbol[0]).Value;
                            if (!Open)
                            {
                                ParseHelper.Match(Stream, Scope);
                                Stream.Position -= 1;
                            }
                        }
                    }
                }
                else
                {
                    // Recorded before advancing, for the segment's length.
                    int MatchPosition = Stream.Position;
                    Stream.Position += 1;

                    // Length is the tokens from the start to the match, plus one when the match
                    // itself is included.
                    return new TokenStreamSegment(Stream.Stream, StartPosition + Stream.Start, MatchPosition - StartPosition + (IncludeEnd ? 1 : 0));
                }
            }
            // With no value and EndOfFile as type, running out is the expected case.
            if (Type == TokenType.EndOfFile && Value == null) // This will return the empty list properly.
            {
                return new TokenStreamSegment(Stream.Stream, StartPosition + Stream.Start, Stream.Position - StartPosition);
            }
            // Everything from the start to the segment's end.
            var Rest = new TokenStreamSegment(Stream.Stream, StartPosition + Stream.Start, Stream.Count - StartPosition);
            // Without AllowNotFound, not finding the token is reported and nothing is returned.
            if (!AllowNotFound)
            {
                NotifyError(Rest.GetFullSpan(), Scope, "Attempted to find a token of type '" + Type + "' and value '" + Value + "', but found end of statement instead.");
                return TokenStreamSegment.Empty;
            }

            // With AllowNotFound the remaining tokens are returned for the caller to treat as the
            // last item.
            return Rest;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Bit mask of the four protection levels, used to detect and compare protection
        /// attributes.
        /// </summary>
        private const long ProtectionModifiers = (long)(Modifier.Private | Modifier.Protected | Modifier.Public | Modifier.Package);

        /// <summary>
        /// Version identifiers whose blocks are not parsed; IsUnusedVersion compares them trimmed
        /// and lowercased, so version(Linux) matches linux.
        /// </summary>
        private static HashSet<string> UnusedVerisons = new HashSet<string>{
            "posix", "osx", "mac", "linux", "freebsd", "tango", "gnu", "gdc", "gnu_gdc", "__gnud__", "x64", 
            "solaris", "darwin", "bigendian", "none", "0", "win64"
        };
        #endregion

        #region Sigh...
        /// <summary>
        /// Decides from the owner's statement type and the ParseStyle whether a scope's body is
        /// parsed. Assembly blocks never are. Variable and method bodies only at ParseStyle.Full.
        /// Type, if and expression bodies at ParseStyle.Identifiers or deeper, so at Identifiers a
        /// class body is parsed but the method bodies in it are not. Empty owners always are. A
        /// scope whose owner carries an excluded version attribute is never parsed.
        /// </summary>
        private static bool ShouldParseScope(IScope Scope, ParseStyle Style)
        {
            bool BaseDecision = true;
            // The owner's statement type decides the first answer.
            switch(Scope.ScopeStatement.StatementType)
            {
                // Inline assembly is never parsed as statements.
                case StatementType.Assembly:
                    BaseDecision = false;
                    break;
                // These statements should not own a scope; it is reported, and parsed only at
                // Full.
                case StatementType.Alias:
                case StatementType.Import:
                case StatementType.Module:
                    NotifyError(Scope.ScopeStatement.Span, Scope, "Did not expect a scope of type " + Scope.ScopeStatement.StatementType + ".");
                    // Just a failsafe
                    BaseDecision = Style == ParseStyle.Full;
                    break;
                // Bodies of functions and variable initializers are needed only for full parsing.
                case StatementType.Variable:
                case StatementType.Method:
                    BaseDecision = Style == ParseStyle.Full;
                    break;
                // Declarations and conditional blocks are needed for identifier-level parsing.
                case StatementType.Type:
                case StatementType.If:
                    // Relies on the numeric order of ParseStyle values: any style numbered at or
                    // above Identifiers qualifies.
                    BaseDecision = (int)Style >= (int)ParseStyle.Identifiers;
                    break;
                // Expression-owned blocks follow the Identifiers rule, except unittest blocks.
                case StatementType.Expression:
                    // This is a big whiney, since every unittest {} would be considered and variable and a block (i.e., a method).
                    if (Scope.ScopeStatement.Span.GetText().Contains("unittest"))
                        goto case StatementType.Variable;
                    // Expressions whose text does not contain unittest use the same rule as types.
                    BaseDecision = (int)Style >= (int)ParseStyle.Identifiers;
                    break;
                // Bare blocks are always parsed, whatever the style.
                case StatementType.Empty:
                    BaseDecision = true;
                    break;
                // Any other owner type is reported and still parsed.
                default:
                    NotifyError(Scope.ScopeStatement.Span, Scope, "Did not expect a statement of type " + Scope.ScopeStatement.StatementType + " to declare a scope.");
                    BaseDecision = true;
                    break;
            }

            // A false answer ends the check before versions are looked at.
            if (BaseDecision == false)
                return false; // Default case.
            // Blocks under an excluded version are skipped even when the style would parse them.
            if (IsUnusedVersion(Scope.ScopeStatement))
                return false; // Version unused

            return true; // Default case.
        }

        /// <summary>
        /// True when the statement has a Version attribute whose trimmed, lowercased parameter is
        /// in the excluded set, for example version(OSX) matching osx.
        /// </summary>
        public static bool IsUnusedVersion(IStatement Statement)
        {
            // Every attribute is checked; one match is enough.
            foreach (var Attr in Statement.Attributes)
            {
                if (Attr.Modifier == Modifier.Version)
                {
                    // Normalised so that version names match regardless of case or surrounding
                    // spaces.
                    string v = Attr.Parameter.Trim().ToLower();
                    if (UnusedVerisons.Contains(v))
                        return true;
                }
            }
            return false;
        }
        #endregion
    }
}
