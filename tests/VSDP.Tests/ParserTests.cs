/*
 * Exercises the D parser against a real compiler library install: tokens and scan errors, the
 * scope tree that FileScopeManager builds, reparsing, import and package lookup, name evaluation,
 * base-type checks, documentation parsing, error reporting, text and token helpers, the parse
 * cache and the file watcher. Most tests write D files into one shared temporary folder and parse
 * them by path. Parse errors are looked up by that same path, so each test uses its own file
 * names. Include paths and scopes are process-wide and persist between tests. Tests that need that
 * state fresh run in a separate AppDomain through CacheHost. Sharing the host collection keeps
 * these tests from running in parallel with the others in it.
 */
using System;
using System.IO;
using System.Linq;
using Calvenex.VSDP.Parser;
using PackageUtils;
using Xunit;

namespace VSDP.Tests
{
	/// <summary>
	/// Part 005, the D parser, against the library of the stand-in compiler install (stubs/dmd,
	/// found through the Path variable). Modules are read from disk, so each test writes its D
	/// files into a folder of their own.
	/// </summary>
	[Collection(HostCollection.Name)]
	public class ParserTests
	{
		/// <summary>
		/// Created once, when the class is first used; the GUID keeps separate runs apart. Every
		/// test shares this folder, so file names must not repeat across tests.
		/// </summary>
		private static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vsdp-parser-" + Guid.NewGuid().ToString("N"))).FullName;

		/// <summary>
		/// Overwrites any earlier file of the same name and returns the full path, which is the key
		/// GetScope and ErrorHandler use for the module.
		/// </summary>
		private static string Write(string Name, string Text)
		{
			string FilePath = Path.Combine(Folder, Name);
			File.WriteAllText(FilePath, Text);
			return FilePath;
		}

		/// <summary>Writes a module into a folder of the include paths, where imports find it.</summary>
		private static string WriteImported(string Name, string Text)
		{
			// CreateDirectory returns the existing folder on later calls. The include path stays
			// appended for the rest of the process, so modules written here stay importable by
			// later tests.
			string Imported = Directory.CreateDirectory(Path.Combine(Folder, "imported")).FullName;
			PathManager.AppendIncludePath(Imported);
			string FilePath = Path.Combine(Imported, Name);
			File.WriteAllText(FilePath, Text);
			return FilePath;
		}

		/// <summary>
		/// Keeps only the descriptions of parsing errors recorded for that exact path.
		/// </summary>
		private static string[] ParseErrors(string FilePath)
		{
			return ErrorHandler.GetErrors(ErrorType.Parsing, FilePath).Select(c => c.Description).ToArray();
		}

		/// <summary>
		/// The true argument searches nested scopes too, which is how members such as size inside
		/// Shape are reached; First throws if nothing has the name.
		/// </summary>
		private static IStatement Find(IScope Scope, string Name)
		{
			return Scope.GetStatements(c => c.GetName() == Name, true).First();
		}

		/// <summary>
		/// Covers each import form, a constrained class and function template, protection labels,
		/// attribute blocks, version, static if, export, deprecated, invariant and unittest.
		/// Offsets into this string are used as positions in the parsed module, so the file must
		/// hold exactly this text.
		/// </summary>
		private const string Shapes =
			"/// The module.\n" +
			"module app.shapes;\n" +
			"import std.stdio;\n" +
			"import io = std.stdio;\n" +
			"import std.string : strip;\n" +
			"static import std.conv;\n" +
			"interface IShape { double area(); }\n" +
			"class Shape(T) if (is(T : double)) : IShape\n" +
			"{\n" +
			"private:\n" +
			"\tT size;\n" +
			"public:\n" +
			"\t@property T Size() { return size; }\n" +
			"\tdouble area() { return 0; }\n" +
			"\tinvariant() { assert(true); }\n" +
			"}\n" +
			"struct Point { int x; int y; }\n" +
			"enum Color { Red, Green }\n" +
			"alias Point Pt;\n" +
			"T twice(T)(T v) if (is(T : int)) { return v + v; }\n" +
			"public { int shown; }\n" +
			"extern(C) { int cfunc(int a, char* b); }\n" +
			"version(Windows) { int onWindows; }\n" +
			"static if (true) { int always; }\n" +
			"export int exported;\n" +
			"deprecated void old() { }\n" +
			"unittest { assert(twice(1) == 2); }\n";

		[Fact]
		public void ScanGivesTheTokensOfDText()
		{
			// Whitespace yields no token. The nested /+ +/ comment must stay a single token, and
			// the w suffix must stay on its string.
			var Tokens = Scanner.Scan("q{ a } class C /+ x /+ y +/ +/ r\"\\d\" `w` x\"0A\" q\"(a(b))\" \"e\\\"f\"w 'c' 1.5e-3 b[0..$] invariant // end", Path.Combine(Folder, "scan.d"));

			// Each token is shown as Value:TokenType. The slice's .. and $ come out as symbols,
			// and the stream always ends with an empty EndOfFile token.
			Assert.Equal(new[]
			{
				"q{ a }:StringLiteral", "class:Keyword", "C:Identifier", "/+ x /+ y +/ +/:Comment",
				"r\"\\d\":StringLiteral", "`w`:StringLiteral", "x\"0A\":StringLiteral", "q\"(a(b))\":StringLiteral",
				"\"e\\\"f\"w:StringLiteral", "'c':StringLiteral", "1.5e-3:Number", "b:Identifier", "[:Symbol",
				"0:Number", "..:Symbol", "$:Symbol", "]:Symbol", "invariant:Keyword", "// end:Comment", ":EndOfFile"
			}, Tokens.Select(c => c.Value + ":" + c.TokenType));
		}

		[Fact]
		public void ScanReportsAnUnclosedCommentOrString()
		{
			// Two paths keep each error apart, because errors are stored per file.
			string Comment = Path.Combine(Folder, "comment.d"), String = Path.Combine(Folder, "string.d");

			Scanner.Scan("int x; /* open", Comment);
			Scanner.Scan("string s = \"open;", String);

			// Contains rather than Equal, since the scan may record more than one error for the
			// file.
			Assert.Contains("Did not find a matching comment close for comment opened by /*.", ParseErrors(Comment));
			Assert.Contains("Did not find terminating character for string or character literal.", ParseErrors(String));
		}

		[Fact]
		public void GetScopeGivesTheTreeOfAModule()
		{
			string FilePath = Write("shapes.d", Shapes);

			// Identifiers style reads the declarations but not the statements inside method
			// bodies; those appear only after the Full parse further down.
			Module Module = FileScopeManager.GetScope(FilePath, ParseStyle.Identifiers);
			Assert.Equal("app.shapes", Module.GetName());
			// A plain import is Implicit, while the renamed import and the static import are both
			// Explicit; order follows the source.
			Assert.Equal(new[] { "std.stdio:Implicit", "std.stdio:Explicit", "std.string:Selective", "std.conv:Explicit" },
				Module.GetStatements(c => c.StatementType == StatementType.Import, true).Cast<ImportStatement>().Select(c => (string)c.ModuleImported + ":" + c.ImportType));
			// The renamed import also yields an alias io, whose Original is the imported module's
			// name.
			Assert.Equal("std.stdio", (string)((AliasStatement)Find(Module, "io")).Original);

			var Shape = (TypeDeclarationStatement)Find(Module, "Shape");
			Assert.Equal(ObjectDeclarationType.Class, Shape.DeclarationType);
			Assert.Equal("IShape", (string)Shape.BaseClasses.Single());
			// The if constraint is recorded as HasConstraint separately from the parameter list,
			// for class templates and function templates alike.
			Assert.Equal("T", Shape.TemplateParameters.Parameters.Single().GetName());
			Assert.True(Shape.TemplateParameters.HasConstraint);
			var Twice = (MethodDeclarationStatement)Find(Module, "twice");
			Assert.Equal("v", Twice.GetParameters().Single().GetName());
			Assert.True(Twice.TemplateParameters.HasConstraint);
			Assert.Equal(new[] { "a", "b" }, ((MethodDeclarationStatement)Find(Module, "cfunc")).GetParameters().Select(c => c.GetName()));
			Assert.Equal(ObjectDeclarationType.Interface, ((TypeDeclarationStatement)Find(Module, "IShape")).DeclarationType);
			Assert.Equal(ObjectDeclarationType.Struct, ((TypeDeclarationStatement)Find(Module, "Point")).DeclarationType);
			Assert.Equal(ObjectDeclarationType.Enum, ((TypeDeclarationStatement)Find(Module, "Color")).DeclarationType);
			// Enum members are held as Variable statements inside the enum's scope.
			Assert.Equal(StatementType.Variable, Find(Module, "Green").StatementType);
			Assert.Equal(StatementType.Alias, Find(Module, "Pt").StatementType);

			// Protection and attributes, from labels, blocks and the declarations themselves.
			Assert.Equal(Modifier.Private, Find(Module, "size").Modifiers);
			// Size gets Public from the label above it and Property from @property; size gets
			// Private from the earlier label.
			Assert.Equal(Modifier.Public | Modifier.Property, Find(Module, "Size").Modifiers);
			Assert.Equal(Modifier.Public, Find(Module, "shown").Modifiers);
			// Declarations outside any label default to Public, and the extern(C) block adds
			// Extern to that.
			Assert.Equal(Modifier.Public | Modifier.Extern, Find(Module, "cfunc").Modifiers);
			Assert.Equal(Modifier.Public | Modifier.Version, Find(Module, "onWindows").Modifiers);
			Assert.Equal(Modifier.Public | Modifier.Export, Find(Module, "exported").Modifiers);
			// The export keyword must not also set the Package flag.
			Assert.False(Find(Module, "exported").Modifiers.HasFlag(Modifier.Package));
			Assert.Equal(Modifier.Public | Modifier.Deprecated, Find(Module, "old").Modifiers);
			// The body of static if becomes a scope whose own statement is of type If.
			Assert.Equal(StatementType.If, Find(Module, "always").Scope.ScopeStatement.StatementType);
			// The invariant and unittest blocks are held as methods named after their keyword, in
			// source order.
			Assert.Equal(new[] { "invariant", "unittest" }, Module.GetStatements(c => c.StatementType == StatementType.Method && (c.GetName() == "invariant" || c.GetName() == "unittest"), true).Select(c => c.GetName()));

			// A full parse also reads the method bodies.
			FileScopeManager.GetScope(FilePath, ParseStyle.Full);
			// Module is still the object returned by the first GetScope, so the Full parse fills
			// in that same tree rather than returning a separate one.
			Assert.Contains(Find(Module, "twice").Scope.GetStatements(), c => c.StatementType == StatementType.Expression);

			bool IsSpecial;
			// Offset 0 lies in no nested scope, so the module itself is the scope there.
			Assert.Same(Module, Module.GetScopeAtPoint(0, out IsSpecial));
			Assert.Equal(StatementType.Module, Module.GetStatementAtPoint(Shapes.IndexOf("module app")).StatementType);
			// This offset falls inside struct Point: the statement there is y, and the enclosing
			// scope's statement is Point.
			int Point = Shapes.IndexOf("int y");
			Assert.Equal("y", Module.GetStatementAtPoint(Point).GetName());
			Assert.Equal("Point", Module.GetScopeAtPoint(Point, out IsSpecial).ScopeStatement.GetName());
		}

		[Fact]
		public void AStatementAppendedDuringASearchOfTheFileWaitsForIt()
		{
			// Tests that a search of the file and an append to one of its scopes cannot
			// interleave.
			Module Module = FileScopeManager.GetScope(Write("locks.d", "module locks;\nstruct Point { int x; int y; }\n"), ParseStyle.Identifiers);
			IScope Point = Find(Module, "x").Scope;
			// An empty token segment is enough, since only the statement's presence in the scope
			// is checked.
			IStatement Added = new ExpressionStatement(Point, TokenStreamSegment.Empty);
			System.Threading.Thread Writer = null;

			// Another thread appends to the struct while a search of the file is inside it.
			var Found = Module.GetStatements(c =>
			{
				// The Writer check makes sure only the first match of x starts a thread.
				if (c.GetName() == "x" && Writer == null)
				{
					Writer = new System.Threading.Thread(() => Point.AppendStatement(Added));
					Writer.Start();
					// The append has to wait while the search runs, so this join gives up after
					// 500 ms instead of deadlocking, and the search then finishes.
					Writer.Join(500);
				}
				return true;
			}, true);
			// Once the search has returned, the append can complete, so an unbounded join is safe
			// here.
			Writer.Join();

			Assert.DoesNotContain(Added, Found);
			Assert.Contains(Added, Point.GetStatements());
		}

		[Fact]
		public void ReparseScopeGivesTheNewTreeAndClearsTheOldErrors()
		{
			// The unclosed parenthesis in f produces the error the test later expects to clear.
			string FilePath = Write("reparse.d", "module reparse;\nint f() { return (1;\n");
			Module Module = FileScopeManager.GetScope(FilePath, ParseStyle.Full);
			Assert.Contains("Unable to find ')' to match token '('.", ParseErrors(FilePath));

			// The buffer is the text the module's span is parsed from. Inserting at the index of
			// "(1;" plus 2 puts ")" after the 1, giving "(1);". The second insert closes f and
			// adds g.
			ScopeStringBuffer Text = Module.Span.GetFullText();
			Text.BulkInsert(Text.ToString().IndexOf("(1;") + 2, ")");
			Text.BulkInsert(Text.Length, "}\nint g;\n");
			// ReparseScope rebuilds the same Module object in place and drops the errors it had
			// recorded for the path.
			FileScopeManager.ReparseScope(Module, ParseStyle.Full);

			Assert.Empty(ParseErrors(FilePath));
			Assert.Equal(StatementType.Variable, Find(Module, "g").StatementType);
			Assert.Equal(StatementType.Method, Find(Module, "f").StatementType);
		}

		[Fact]
		public void ImportedModulesAndPackagesAreFound()
		{
			Module Module = FileScopeManager.GetScope(Write("imports.d", "module imports;\nimport std.stdio;\n"), ParseStyle.Identifiers);

			// Results are compared in lower case, because GetPathForImport returns a lower-cased
			// full path under SourcePath's phobos folder.
			string Stdio = PathManager.GetPathForImport("std.stdio");
			Assert.Equal(Path.GetFullPath(Path.Combine(PathManager.SourcePath, "phobos/std/stdio.d")).ToLower(), Stdio);
			Assert.Contains(Module.GetImportedModules(), c => c.GetName() == "std.stdio" && c.FilePath.ToLower() == Stdio);
			// The object module is loaded implicitly and gives built-in type symbols such as int.
			Assert.Equal("object", FileScopeManager.ObjectModule.GetName());
			Assert.NotNull(FileScopeManager.ObjectModule.Symbols.GetSymbol("int"));
			// A package lists its modules by their short name, so stdio appears under std.
			Assert.Contains(PackageManager.GetPackage("std").Symbols.GetAllSymbols(), c => c is Module && c.GetName() == "stdio");
			// A module without a package is found at the root.
			Assert.Same(Module, PackageManager.GetPackage("").Symbols.GetSymbol("imports"));
		}

		[Fact]
		public void ACompilerFolderWithNoSourcesAboveItIsPassedOver()
		{
			// The compiler's programs without a "src" folder up to the root, ahead of the stand-in
			// compiler on the path.
			string Bare = Directory.CreateDirectory(Path.Combine(Folder, "bare", "bin")).FullName;
			// Empty files named like the compiler's programs are enough for the folder to be taken
			// as a compiler folder.
			foreach (string Program in new[] { "dmd.exe", "make.exe", "shell.exe", "link.exe" })
				File.WriteAllText(Path.Combine(Bare, Program), "");
			string Was = Environment.GetEnvironmentVariable("Path");
			// Prepending the bare folder to Path makes it the first compiler folder found; the
			// separator is a semicolon.
			Environment.SetEnvironmentVariable("Path", Bare + ";" + Was);
			// PathManager computes SourcePath once per domain, so a new domain is needed for it to
			// search Path again.
			var Domain = AppDomain.CreateDomain("PathManager", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				// The lambda runs inside the new domain, and SetData passes that domain's
				// SourcePath back as a string.
				Domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("SourcePath", PathManager.SourcePath));
				// Equality with this domain's value shows that the folder with no src above it was
				// passed over.
				Assert.Equal(PathManager.SourcePath, Domain.GetData("SourcePath"));
			}
			finally
			{
				// The domain is unloaded and Path restored even if the assertion fails, so later
				// tests see the original state.
				AppDomain.Unload(Domain);
				Environment.SetEnvironmentVariable("Path", Was);
			}
		}

		[Fact]
		public void ImportedModulesFollowAModuleTheyImportChanging()
		{
			// A module importing another is told of a public import added to it.
			string LibPath = WriteImported("importedlib.d", "module importedlib;\nint a;\n");
			WriteImported("importedmore.d", "module importedmore;\nint b;\n");
			Module App = FileScopeManager.GetScope(Write("importing.d", "module importing;\nimport importedlib;\n"), ParseStyle.Identifiers);
			// The object module always comes first, ahead of the explicit imports.
			Assert.Equal(new[] { "object", "importedlib" }, App.GetImportedModules().Select(c => c.GetName()));

			Module Lib = FileScopeManager.GetScope(LibPath, ParseStyle.Identifiers);
			// Appending adds a public import to importedlib without editing importing.d.
			Lib.Span.GetFullText().BulkInsert(Lib.Span.GetFullText().Length, "public import importedmore;\n");
			FileScopeManager.ReparseScope(Lib, ParseStyle.Identifiers);

			// App is not reparsed; its import list picks up importedmore only because it follows
			// the change in Lib.
			Assert.Equal(new[] { "object", "importedlib", "importedmore" }, App.GetImportedModules().Select(c => c.GetName()));
		}

		[Fact]
		public void EvaluateQualifiedNameResolvesNames()
		{
			// The Full parse is needed so that the local foo inside f exists.
			Module Module = FileScopeManager.GetScope(Write("names.d", "module names;\nimport std.stdio;\nstruct Foo { int x; }\nenum Color { Red }\nvoid f() { Foo foo; }\n"), ParseStyle.Full);
			IScope Body = Find(Module, "f").Scope;

			// foo.x resolves through the declared type Foo of the local variable to the member x
			// itself.
			Assert.Same(Find(Module, "x"), Evaluator.EvaluateQualifiedName("foo.x", Body));
			Assert.Same(Find(Module, "Red"), Evaluator.EvaluateQualifiedName("Color.Red", Body));
			// writeln is found through the import of std.stdio; the root of its scope is that
			// module.
			Assert.Equal("std.stdio", ((IStatement)Evaluator.EvaluateQualifiedName("writeln", Body)).Scope.Root.GetName());
			// An unresolved name gives an UnknownSymbol object rather than null.
			Assert.IsType<UnknownSymbol>(Evaluator.EvaluateQualifiedName("nothing", Body));
		}

		[Fact]
		public void EvaluateQualifiedNameFindsArrayPropertiesAndInheritedMembers()
		{
			Module Module = FileScopeManager.GetScope(Write("members.d",
				"module members;\nclass Base { int m; }\nclass Derived : Base { void f() { int[] arr; } }\nalias Derived.m M;\n"), ParseStyle.Full);
			IScope Body = Find(Module, "f").Scope;

			// The built-in array properties have their attributes.
			Assert.Equal(Modifier.Public | Modifier.Const | Modifier.Property, ((IStatement)Evaluator.EvaluateQualifiedName("arr.length", Body)).Modifiers);
			// A root sought first, as completion does, leaves later lookups the base types.
			Evaluator.GetRoot(Find(Module, "M"), Module);
			// Inside f, the unqualified m is found in Derived's base class Base.
			Assert.Same(Find(Module, "m"), Evaluator.EvaluateQualifiedName("m", Body));
		}

		[Fact]
		public void IsBaseOfFollowsEveryBase()
		{
			// A base listed after one that cannot be resolved, an ancestor of an earlier base only, and
			// a base's own base, resolved in that base's module, which imports what the inheritor's does not.
			WriteImported("baselib.d", "module baselib;\nimport baseroot;\nclass Lib : LibBase { }\n");
			string RootPath = WriteImported("baseroot.d", "module baseroot;\nclass LibRoot { }\nclass LibBase : LibRoot { }\n");
			Module Module = FileScopeManager.GetScope(Write("inheritors.d",
				"module inheritors;\nimport baselib;\n" +
				"class Top { }\nclass Middle : Top { }\ninterface Right { }\n" +
				"class PastUnknown : Nowhere, Right { }\nclass EarlierBase : Middle, Right { }\nclass FromLib : Lib { }\n"), ParseStyle.Identifiers);
			Func<string, TypeDeclarationStatement> Type = Name => (TypeDeclarationStatement)Find(Module, Name);

			// Nowhere cannot be resolved, yet the base listed after it is still checked.
			Assert.True(Type("Right").IsBaseOf(Type("PastUnknown")));
			// Top is reached only through Middle, the first base of EarlierBase.
			Assert.True(Type("Top").IsBaseOf(Type("EarlierBase")));
			// The LibRoot statement is taken from baseroot's own tree, so Same-style identity with
			// the chain's end is tested.
			Module Root = FileScopeManager.GetScope(RootPath, ParseStyle.Identifiers);
			// The chain runs FromLib to Lib to LibBase to LibRoot. LibBase has to be resolved in
			// baselib, which imports baseroot; inheritors does not import baseroot.
			Assert.True(((TypeDeclarationStatement)Find(Root, "LibRoot")).IsBaseOf(Type("FromLib")));
			// The negative case: nothing in Middle's chain is Right.
			Assert.False(Type("Right").IsBaseOf(Type("Middle")));
		}

		[Fact]
		public void DocumentationAttachesToTheNextDeclaration()
		{
			Module Module = FileScopeManager.GetScope(Write("docs.d",
				"module docs;\n" +
				"/++ A point. +/\nstruct Point\n{\n\t/// The x.\n\tint x;\n\t/// ditto\n\tint y;\n}\n" +
				"/**\n * Adds.\n * Params:\n *   a = the first\n *   b = the second\n * Returns: the sum\n */\n" +
				"int add(int a, int b) { return a + b; }\n"), ParseStyle.Identifiers);

			// A /++ +/ comment attaches to the declaration that follows it.
			Assert.Equal("A point.", Find(Module, "Point").DocumentationText.Trim());
			// A ditto comment gives y the documentation of the declaration before it.
			Assert.Equal("The x.", Find(Module, "y").DocumentationText.Trim());
			Documentation Add = Find(Module, "add").Documentation;
			// Params entries become children named by parameter, in order.
			Assert.Equal(new[] { "a", "b" }, Add.Children["Params"].Children.Select(c => c.Name));
			Assert.Contains("the sum", Add.Children["Returns"].FullText);
			// GetDescription includes the summary text.
			Assert.Contains("Adds.", DocumentationHelper.GetDescription(Find(Module, "add")));
		}

		[Fact]
		public void DocumentationSectionEntriesKeepTheirOwnText()
		{
			// Parses raw text directly, with no module or comment markers.
			Documentation Doc = DocumentationParser.Parse("Adds.\nParams:a = the first\nb = the second\nReturns: the sum\nx = the note\n");

			// An entry on the section's name line ends where the next entry starts.
			Assert.Equal("a = the first", Doc.Children["Params"].Children["a"].Text.Trim());
			// Value holds only what follows the equals sign.
			Assert.Equal("the second", Doc.Children["Params"].Children["b"].Value);
			// An entry below a name line with text of its own.
			Assert.Equal("the sum", Doc.Children["Returns"].Value);
			// An entry written below a section line that has text of its own becomes a child of
			// that section.
			Assert.Equal("the note", Doc.Children["Returns"].Children["x"].Value);
		}

		[Fact]
		public void ParseErrorsAreListedAndRaised()
		{
			string FilePath = Write("errors.d", "module errors;\nvoid f() {\n");
			string Raised = null;
			// The event is process-wide, so the handler ignores errors raised for other files.
			ParsingErrorDelegate Handler = (Module, Span, Description) => { if (Module != null && Module.FilePath == FilePath) Raised = Description; };
			ParsingErrorNotifier.ParseError += Handler;
			try
			{
				FileScopeManager.GetScope(FilePath, ParseStyle.Full);
			}
			finally
			{
				// Unsubscribing in finally keeps the handler from outliving a failed parse.
				ParsingErrorNotifier.ParseError -= Handler;
			}

			Error Error = ErrorHandler.GetErrors(ErrorType.Parsing, FilePath).First();
			// The missing closing brace of f is reported against its opening brace.
			Assert.Equal("Unable to find '}' to match token '{'.", Error.Description);
			Assert.Equal(Error.Description, Raised);
			// The same error also appears in the IDE error list, with its path and line.
			Assert.Contains(ErrorHandler.ErrorList.Tasks.Cast<Microsoft.VisualStudio.Shell.ErrorTask>(), c => c.Text == Error.Description && c.Document == FilePath && c.Line == 2);
		}

		[Fact]
		public void TextHelpersMatchBracesAndStripNames()
		{
			// In "f(a, (b)) [", the ( at index 1 matches the ) at 8, skipping the inner pair at 5
			// and 7. Matching works from either end, and the [ at 10 has no partner, which gives
			// -1.
			Assert.Equal(8, ParseHelper.GetMatchingBrace("f(a, (b)) [", 1));
			Assert.Equal(1, ParseHelper.GetMatchingBrace("f(a, (b)) [", 8));
			Assert.Equal(-1, ParseHelper.GetMatchingBrace("f(a, (b)) [", 10));
			// Qualifiers, template arguments and pointer or array suffixes are stripped, but a
			// package prefix such as std. is kept.
			Assert.Equal("Foo", ParseHelper.GetRealName("const(Foo!(int))*"));
			Assert.Equal("std.Bar", ParseHelper.GetRealName("std.Bar!int[]"));
		}

		[Fact]
		public void TokenStreamHelpersSkipCommentsAndMatchBrackets()
		{
			// With no whitespace tokens, the tokens are: comment 0, f 1, ( 2, a 3, the comma 4, (
			// 5, b 6, ) 7, ) 8, ; 9, EndOfFile 10.
			var Tokens = Scanner.Scan("/* c */ f(a, (b));", Path.Combine(Folder, "match.d"));
			var Stream = new TokenStreamSegment(Tokens, 0, Tokens.Count);

			// A comment at the start of the segment is skipped too.
			Stream.SkipComments();
			Assert.Equal("f", Stream.Current().Value);
			// From either bracket, Match gives the tokens between the two.
			Stream.Position = 2;
			// Position 2 is the opening parenthesis and 8 its closing one; the brackets themselves
			// are excluded.
			Assert.Equal(new[] { "a", ",", "(", "b", ")" }, ParseHelper.Match(Stream, null).Select(c => c.Value));
			Stream.Position = 8;
			Assert.Equal(new[] { "a", ",", "(", "b", ")" }, ParseHelper.Match(Stream, null).Select(c => c.Value));
		}

		[Fact]
		public void LoadAllScopesWritesTheParseCacheAndLoadsModulesFromIt()
		{
			// The cache holds every module of the include paths and is read once per process, so each
			// load runs in a host of its own, as a solution opened again in a new session would.
			string Solution = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vsdp-cache-" + Guid.NewGuid().ToString("N"))).FullName;
			string First = Path.Combine(Directory.CreateDirectory(Path.Combine(Solution, "first")).FullName, "first.d");
			File.WriteAllText(First, "module first;\nint f(int v) { return v; }\n");
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Solution, "second")).FullName, "second.d"), "module second;\nint g(int v) { return v; }\n");
			try
			{
				// The first load finds no cache, so it generates and writes one; Written[0] is the
				// console output.
				string[] Written = CacheHost.Load(Solution);
				string CacheFile = Path.Combine(Solution, "VSDPParserCache.dat");
				Assert.Contains("Generating cached file list complete.", Written[0]);
				Assert.True(new FileInfo(CacheFile).Length > 0);
				DateTime WrittenAt = File.GetLastWriteTimeUtc(CacheFile);

				string[] Read = CacheHost.Load(Solution);
				Assert.DoesNotContain("Generating cached file list", Read[0]);
				// An unchanged write time shows the second load read the cache without writing it
				// again.
				Assert.Equal(WrittenAt, File.GetLastWriteTimeUtc(CacheFile));
				// std.stdio is there once the scopes are loaded, and writeln resolves from it.
				Assert.Equal(new[] { "True", PathManager.GetPathForImport("std.stdio") }, Read.Skip(1));

				// A module that grew is cached again, and the ones after it still load from the cache.
				File.AppendAllText(First, "int h(int v) { return v; }\n");
				// First.d has changed on disk, so its cached entry is out of date and parsed
				// again, while the other modules still load from the cache.
				string[] Recached = CacheHost.Load(Solution);
				Assert.Contains("Out-dated cached file", Recached[0]);
				Assert.DoesNotContain("Unable to deserialize", Recached[0]);
				// The results match the ones read from an intact cache.
				Assert.Equal(Read.Skip(1), Recached.Skip(1));
			}
			finally
			{
				Directory.Delete(Solution, true);
			}
		}

		[Fact]
		public void SourceFileWatcher_AModuleRewrittenOnDisk_IsParsedAgain()
		{
			string Solution = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vsdp-watch-" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				string[] Described = CacheHost.In(Host => Host.Watch(Solution));
				Assert.Contains("f(int a) as int", Described[0]);
				Assert.Contains("Old doc.", Described[0]);
				Assert.Contains("f(int a, int b", Described[1]);
				Assert.Contains("New doc.", Described[1]);
			}
			finally
			{
				Directory.Delete(Solution, true);
			}
		}

		/// <summary>A host with a solution in the given folder, in an AppDomain of its own: loads all
		/// scopes, then resolves writeln from a module of the solution that imports std.stdio; or
		/// watches the solution's modules.</summary>
		public class CacheHost : MarshalByRefObject
		{
			/// <summary>
			/// Each call gets a fresh domain, and with it fresh process-wide parser state.
			/// </summary>
			public static string[] Load(string Solution)
			{
				return In(Host => Host.Run(Solution));
			}

			public static string[] In(Func<CacheHost, string[]> Call)
			{
				// Reusing this domain's setup lets the new domain load the test assembly.
				var Domain = AppDomain.CreateDomain("ParseCache", null, AppDomain.CurrentDomain.SetupInformation);
				try
				{
					// Because CacheHost derives from MarshalByRefObject, this returns a proxy; the
					// call runs in the new domain and only the string array comes back.
					return Call((CacheHost)Domain.CreateInstanceAndUnwrap(typeof(CacheHost).Assembly.FullName, typeof(CacheHost).FullName));
				}
				finally
				{
					// Unloading discards that domain's static state, so the next call reads the
					// cache anew.
					AppDomain.Unload(Domain);
				}
			}

			public string[] Run(string Solution)
			{
				bool Loaded = false;
				IStatement Writeln = null;
				// ConsoleOutput.Of returns what the action printed, which carries the cache
				// progress messages.
				string Printed = ConsoleOutput.Of(() =>
				{
					var Host = new VsHost.Host();
					// The package loads before the solution exists here; Watch reverses that
					// order.
					Host.Load(new Calvenex.VSDP.VSDPPackage());
					Host.DTE.HostSolution.Create(Solution, "cache");
					// The solution's own modules, in two folders, come after the library's.
					PathManager.AppendIncludePath(Path.Combine(Solution, "first"));
					PathManager.AppendIncludePath(Path.Combine(Solution, "second"));
					FileScopeManager.LoadAllScopes();
					// Checks that both a library module and a solution module have scopes after
					// the load.
					Loaded = FileScopeManager.ScopeExists(PathManager.GetPathForImport("std.stdio")) && FileScopeManager.ScopeExists(PathManager.GetPathForImport("second"));
					File.WriteAllText(Path.Combine(Solution, "app.d"), "module app;\nimport std.stdio;\nvoid main() { }\n");
					Module App = FileScopeManager.GetScope(Path.Combine(Solution, "app.d"), ParseStyle.Full);
					Writeln = (IStatement)Evaluator.EvaluateQualifiedName("writeln", Find(App, "main").Scope);
				});
				// The path is lower-cased to match what GetPathForImport returns.
				return new[] { Printed, Loaded.ToString(), Writeln.Scope.Root.FilePath.ToLower() };
			}

			/// <summary>The solution is named before the package loads, as when Visual Studio loads it
			/// on demand, so its SourceFileWatcher runs; a module below it is then rewritten on disk.</summary>
			public string[] Watch(string Solution)
			{
				// The module is written before the host starts, so it is on disk when the watcher
				// begins.
				string Lib = Path.Combine(Directory.CreateDirectory(Path.Combine(Solution, "app")).FullName, "lib.d");
				File.WriteAllText(Lib, "module app.lib;\n/// Old doc.\nint f(int a) { return a; }\n");
				string Before = null, After = null;
				ConsoleOutput.Of(() =>
				{
					var Host = new VsHost.Host();
					Host.DTE.HostSolution.Create(Solution, "watch");
					// Creating the solution before loading the package is what starts the watcher.
					Host.Load(new Calvenex.VSDP.VSDPPackage());
					Before = Describe(FileScopeManager.GetScope(Lib, ParseStyle.Identifiers));
					File.WriteAllText(Lib, "module app.lib;\n/// New doc.\nint f(int a, int b = 2) { return a + b; }\n");
					// Polls up to 100 times at 100 ms intervals, about ten seconds in all, until
					// the description shows the rewritten documentation.
					for (int i = 0; i < 100 && (After == null || !After.Contains("New doc.")); i++)
					{
						System.Threading.Thread.Sleep(100);
						After = Describe(FileScopeManager.GetScope(Lib, ParseStyle.None));
					}
				});
				return new[] { Before, After };
			}

			private static string Describe(Module Module)
			{
				// Returns null while f is missing, which keeps the poll going.
				ISymbol F = Module.Symbols.GetSymbol("f");
				return F == null ? null : DocumentationHelper.GetDescription(F);
			}
		}
	}
}
