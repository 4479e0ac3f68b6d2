/*
 * Supplies Visual Studio completion lists for this source language when the editor starts a
 * completion session. AugmentCompletionSession rescans the whole snapshot into tokens, walks back
 * from the trigger point to isolate the expression being typed, and passes that token segment with
 * the enclosing scope to GetCompletions. GetCompletions chooses between import-path entries,
 * members of a resolved qualified name, or everything reachable from the scope plus keywords. The
 * results are filtered for blank names, deduplicated and sorted by display text, then added as a
 * single "Members" set. A static option flag, updated through a change callback, can turn the
 * whole feature off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Calvenex.VSDP.Parser;
using ParserTokenType = Calvenex.VSDP.Parser.TokenType;
using VSProject = Microsoft.VisualStudio.Project;
using System.IO;
using System.Text.RegularExpressions;

namespace Calvenex.VSDP.EditorExtensions
{
	public class CompletionSource : ICompletionSource
	{
		[Flags]
		private enum CompletionTypes
		{
			None = 0,
			Type = 1,
			Variable = 2,
			Method = 4,
			Expression = 8
		}

		private static readonly HashSet<string> NotMethodKeywords = new HashSet<string>(new string[]
		{
			"abstract", "align", "body", "deprecated", "enum", "export", "extern", "final", "in", "invariant", "inout",
			"interface", "lazy", "macro", "module", "nothrow", "out", "override", 
			"package", "pragma", "property", "private", "protected", "public", "pure",
			"safe", "shared", "synchronized", "system", "template", "unittest", "volatile"
		});
		
		private static readonly HashSet<string> MethodOnlyKeywords = new HashSet<string>(new string[]
		{
			"asm", "assert", "break", "case", "catch", "continue", "default", "delete", "do", "finally", "for", "foreach",
			"foreach_reverse", "goto", "is", "return", "scope", "super", "this", "throw", "try", "while", "with"
		});

		private static readonly Modifier[] ValidModifierImages = new Modifier[]
		{
			Modifier.Const,
			Modifier.Override,
			Modifier.Pure,
			Modifier.Final,
			Modifier.Static
		};

		private bool IsDisposed;

		private ITextBuffer Buffer;
		private Module Module;
		private CompletionSourceProvider Provider;

		private Parser Parser;
		
		/// <summary>
		/// Set from the VSDP Editor's Options, indicates whether or not auto-lists should be displayed
		/// </summary>
		private static bool UseAutoComplete;

        /// <summary>
        /// Reads the option once per process with a default of true, then subscribes so later
        /// changes in the options page reach every instance through the shared static flag.
        /// </summary>
        static CompletionSource()
        {
            UseAutoComplete = global::VSDP.Common.VSDPOptions.GetOption<bool>("UseAutoComplete", true);
            global::VSDP.Common.VSDPOptions.OptionChanged += new global::VSDP.Common.VSDPOptionChangedCallback(VSDPOptions_OptionChanged);
        }

        /// <summary>
        /// Other option names are ignored; the new value is cast straight to bool, so this option
        /// must always be stored as a bool.
        /// </summary>
        static void VSDPOptions_OptionChanged(string OptionName, object OldValue, object NewValue)
        {
            switch (OptionName)
            {
                case "UseAutoComplete":
                    UseAutoComplete = (bool)NewValue;
                    break;
            }
        }

		private static CompletionTypes GetType(IStatement Statement)
		{
			switch (Statement.StatementType)
			{
				case StatementType.Type:
					return CompletionTypes.Type;

				case StatementType.Method:
					return CompletionTypes.Method;

				case StatementType.Variable:
					return CompletionTypes.Variable;

				default:
					return CompletionTypes.None;
			}
		}

		/// <summary>
		/// The module is looked up by the buffer's file path with a full parse. Its FilePath is
		/// used when scanning, and its GetScopeAtPoint locates the caret's scope later.
		/// </summary>
		public CompletionSource(CompletionSourceProvider Provider, ITextBuffer Buffer)
		{
			this.Buffer = Buffer;
			Module = FileScopeManager.GetScope(Buffer.GetFilePath(), ParseStyle.Full);
			this.Provider = Provider;

			// Get the parser associated with the current view
			Parser = ParseManager.GetParser(Buffer);
		}

		/// <summary>
		/// Only sets the flag; AugmentCompletionSession checks it and throws after disposal, and
		/// that exception is then logged by its own catch block.
		/// </summary>
		public void Dispose()
		{
			if (!IsDisposed)
			{
				IsDisposed = true;
			}
		}

        /// <summary>
        /// Everything runs inside one try block, so any failure, including exceptions raised while
        /// the lazy completion enumerators run, is written to the output window and produces no
        /// completion set rather than reaching the editor.
        /// </summary>
        public void AugmentCompletionSession(ICompletionSession Session, IList<CompletionSet> completionSets)
        {
            try
            {
                if (!UseAutoComplete)
                {
                    return;
                }

                if(IsDisposed)
                {
                    throw new ObjectDisposedException("VSDP Completion Source");
                }

                // The text is read from the view's snapshot, while the trigger point is mapped
                // onto the buffer's current snapshot; both are used below, one for tokens and one
                // for positions.
                ITextSnapshot Snapshot = Session.TextView.TextSnapshot;
                ITrackingPoint TriggerPoint = Session.GetTriggerPoint(Buffer);
                SnapshotPoint Start = TriggerPoint.GetPoint(Buffer.CurrentSnapshot);
                // The trigger point sits just after the typed character, so stepping back one puts
                // Start on that character, e.g. on the '.' itself after typing "a.".
                Start -= 1;
                
                // Find the expression leading to the '.' we triggered on (an identifier).
                string Text = Snapshot.GetText();

                // Scan the file and create a token stream from it
                TokenStream Stream = Scanner.Scan(Text, Module.FilePath);
                // The segment covers the whole token stream; its Position is moved by hand during
                // the backward walk below.
                TokenStreamSegment TextSegment = new TokenStreamSegment(Stream, 0, Stream.Count);

                // Find the token at the current trigger point
                int TokenIndex = TextSegment.CalculateTokenIndex(Start.Position);
                // One past the trigger token, so the final segment ends with the token the user
                // just typed.
                int End;

                // Make sure completion wasn't lazily activated
                if (TokenIndex != -1 && (TextSegment[TokenIndex].TokenType & (ParserTokenType.StringLiteral | ParserTokenType.Comment)) != 0)
                {
                    // No completion provided inside/at junctions of a grouping or definition body, etc.
                    return;
                }
                else
                {
                    // +1 because the segment has to include the token at the trigger point
                    End = TokenIndex + 1;
                }

				// Find the scope at this point in the file
                IScope Scope = Module.GetScopeAtPoint((int)Start);
				
				// If we couldn't find a scope, display nothing.
                if (Scope == null)
                {
                    return;
                }

				// While reading backwards, we only want to find an expression. Therefore, make sure we don't
				// find any parts of the scope in this section of code.
                lock (Scope.Root)
                {
                    // Walks backwards from the trigger token until a statement or grouping
                    // delimiter is met, then steps forward one token so the delimiter itself is
                    // excluded. For "x = a.b." the walk passes '.', 'b', '.', 'a', stops on '=',
                    // and Begin lands on 'a'. The loop stops at position 0 without testing that
                    // token, so a file starting with the expression gives Begin 0.
                    TextSegment.Position = TokenIndex;
                    // Kept to decide below whether the list replaces a partly typed identifier or
                    // is inserted after a dot.
                    Token LastToken = TextSegment.Current();
                    while (TextSegment.Position > 0)
                    {
                        Token Current = TextSegment.Current();

                        if (Current.TokenType == ParserTokenType.Symbol && new string[] { ";", "}", "{", "[", "(", ":", "=" }.Contains(Current.Value))
                        {
                            TextSegment.Advance();
                            break;
                        }
                        else if (Current.IsSymbolWithValue(")") || Current.IsSymbolWithValue("]"))
                        {
                            // A closing bracket is handed to ParseHelper.Match with the scope
                            // instead of being tested as a boundary, so a bracketed part such as
                            // (expression) in (expression).identifier is meant to stay inside the
                            // segment.
                            ParseHelper.Match(TextSegment, Scope);
                        }

                        --TextSegment.Position;
                    }

                    // Grab a TokenSegment from the current position to the end that resulted in a '.'
                    int Begin = TextSegment.Position;
                    // Nothing to complete if the walk left no tokens between the boundary and the
                    // trigger token.
                    if (End <= Begin)
                    {
                        return;
                    }

                    // Example: with Begin at 'a' and End one past the final '.', the segment holds
                    // "a . b .", four tokens.
                    TokenStreamSegment Segment = new TokenStreamSegment(TextSegment.Stream, Begin, End - Begin);

                    // Get the completion set for that token
                    Completion[] Completions = GetCompletions(Segment, Scope).Where(c => !String.IsNullOrWhiteSpace(c.DisplayText)).Distinct(new CompletionComparer()).ToArray();
                    Array.Sort(Completions, new CompletionComparer());

                    // Add the completion set for this expression
                    SpanTrackingMode SpanType = SpanTrackingMode.EdgeInclusive;
                    
                    // Create the intellisense set
                    CompletionSet Set = new CompletionSet("Members", "Members", Buffer.CurrentSnapshot.CreateTrackingSpan(LastToken.IsSymbolWithValue(".") ? new Span(LastToken.Location.ToSnapshot(Snapshot).Span.End, 0) : LastToken.Location.ToSnapshot(Snapshot).Span, SpanType), Completions, null);
                    completionSets.Add(Set);
                }
            }
            catch (Exception ex)
            {
                PackageUtils.OutputWindow.Errors.WriteLine("Error in CompletionSource: " + ex);
            }
        }

		/// <summary>
		/// Lazy: nothing here runs until the caller's ToArray enumerates it, which happens inside
		/// the caller's try and lock.
		/// </summary>
		private static IEnumerable<Completion> GetCompletions(TokenStreamSegment Stream, IScope Scope)
		{
            // Inside an assembly block, instruction names are produced first; there is no early
            // exit, so the normal completions below still follow them.
            if (Scope.ScopeStatement != null && Scope.ScopeStatement.StatementType == StatementType.Assembly)
            {
                // Return assembly instructions
                foreach (string Identifier in BasicIdentifiers.AssemblyInstructions)
                {
                    yield return new Completion(Identifier, Identifier, "Assembly Instruction - " + Identifier, null, "Assembly Instruction");
                }
            }

			// Any 'import' keyword anywhere in the segment makes this an import statement, and
			// only file-system entries are returned.
			if (Stream.Any(t => t.TokenType == ParserTokenType.Keyword && t.Value == "import"))
			{
			    // Get import completions in an 'import' statement
			    foreach (Completion I in GetImports(Stream, Scope))
			    {
			        yield return I;
			    }
			    yield break;
			}

			// Grab the latest two tokens
			Token CurrentToken = Stream.Count > 0 ? Stream[Stream.Count - 1] : null;
			Token PrevToken = Stream.Count > 1 ? Stream[Stream.Count - 2] : null;

			// Make sure we aren't in a declaration (e.g. int var. or int var.member)
			if (CurrentToken.TokenTypeOrDefault() == ParserTokenType.Identifier && PrevToken != null &&
				(PrevToken.TokenType == ParserTokenType.Identifier || BasicIdentifiers.ObjectDeclarations.Contains(PrevToken.Value)))
			{
				yield break;
			}

			// If we're inside of a member expression (typeof(obj).identifier or (expression).identifier)
			else if (PrevToken.IsSymbolWithValue(".") || CurrentToken.IsSymbolWithValue(".") ||
				(CurrentToken.TokenTypeOrDefault() == ParserTokenType.Identifier && PrevToken.IsSymbolWithValue(".")))
			{
				var Last = PrevToken.TokenTypeOrDefault();
				
				PackageUtils.ScopeSpan LastSpan;
				// The start index points at the token before the dot: for "a ." (Count 2) it is
				// 2-2=0, and for "a . b" (Count 3) it is 3-3=0, so both resolve the name ending at
				// 'a'.
				string QualifiedName = ParseHelper.GetQualifiedName(Stream, 
						Stream.Count - (CurrentToken.IsSymbolWithValue(".") ? 2 : 3),
					Scope, out LastSpan, false);
				if(String.IsNullOrWhiteSpace(QualifiedName))
				{
					yield break;
				}

				// Resolve the symbol the expression refers to
				ISymbol Target = Evaluator.EvaluateQualifiedName(QualifiedName, Scope);
				if (Target == null)
				{
					yield break;
				}

				// A statement target, e.g. a variable, is replaced by what Evaluator.GetRoot
				// resolves it to, and that result is then checked again for null.
				if (Target is IStatement)
				{
					Target = Evaluator.GetRoot((IStatement)Target, Scope);
				}

				if (Target == null)
				{
					yield break;
				}

                // A statement contributes its parent container; a symbol that is itself a
                // container is used directly; anything else falls back to its parent.
                ISymbolContainer Container = Target is IStatement ? Target.Parent : Target is ISymbolContainer ? (ISymbolContainer)Target : Target.Parent;
                if (Container == null)
                {
                    yield break;
                }
				
                foreach (CompletionPair Completion in GetCompletionsForContainer(Container))
                {
                    // Make sure we aren't outputting completions out of scope
                    IStatement Statement = Completion.Statement as IStatement;
                    if (Statement != null && !Statement.IsVisibleFromScope(Scope))
                    {
                        continue;
                    }

                    // Make sure we aren't outputting completions that aren't imported
                    Module M = Completion.Statement as Module;
                    // Modules are offered only if the current file imports them, searching
                    // recursively because of the true argument.
                    if (M != null && !Scope.Root.GetImportedModules(true).Contains(M))
                    {
                        continue;
                    }

                    // Make sure we aren't outputting completions that aren't imported
                    Package Pa = Completion.Statement as Package;
                    // A package is kept only when it contains at least one module imported by this
                    // file.
                    if (Pa != null && !Scope.Root.GetImportedModules(true).Any(Pack => Pa.ContainsModule(Pack, true)))
                    {
                        continue;
                    }

                    yield return Completion.Completion;
                }
                
			}
			else
			{
				// Without a member access, every container reachable from the caret is listed,
				// filtered only by visibility, and then the reserved keywords are added.
				foreach (ISymbolContainer Container in GetContainersReferencedByScope(Scope))
				{
				    foreach (CompletionPair Completion in GetCompletionsForContainer(Container))
				    {
				        // Make sure we aren't outputting completions out of scope
				        IStatement Statement = Completion.Statement as IStatement;
				        if (Statement != null && !Statement.IsVisibleFromScope(Scope))
				        {
				            continue;
				        }

				        yield return Completion.Completion;
				    }
				}

				foreach (string Keyword in BasicIdentifiers.ReservedKeywords)
				{
					if (!IsKeywordValid(Scope, Keyword))
					{
						continue;
					}

					yield return new Completion(Keyword, Keyword, null, null, "Keyword");
				}
			}
		}

		/// <summary>
		/// Order matters only for the first-wins deduplication in the caller: the object module
		/// first, then this file's imports, then the root package, then each scope from the
		/// innermost outward to the module.
		/// </summary>
		private static IEnumerable<ISymbolContainer> GetContainersReferencedByScope(IScope Scope)
		{
			yield return FileScopeManager.ObjectModule;

			// Return everything that we can get to from our current position in this module
			// 1. Imported modules
			foreach (Module Import in ImportManager.GetImports(Scope.Root, false))
			{
				yield return Import;
			}

			// 2. The root package
			yield return PackageManager.GetPackage("");

			// 3. Containers (classes, functions, aliases, etc.)
			for (IScope S = Scope; S != null; S = S.Parent)
			{
				yield return S;
			}
		}

		/// <summary>
		/// Recurses for type scopes: the owning type's scope yields its own entries, then each
		/// base's scope is processed the same way, so inherited members appear after local ones.
		/// Repeats across bases are left for the caller's Distinct. Any other container kind
		/// throws, which the caller's catch turns into an empty result.
		/// </summary>
		private static IEnumerable<CompletionPair> GetCompletionsForContainer(ISymbolContainer Container)
		{
			IScope Scope = Container as IScope;
			Package Package = Container as Package;

			if (Scope != null)
			{
				foreach (CompletionPair Completion in ScopeCompletions.GetCompletionsForScope(Scope))
				{
					yield return Completion;
				}

				// In a class, struct, interface, etc? Also output inherited completions
				TypeDeclarationStatement TypeDeclaration = Scope.GetTypeOwning();
				if (TypeDeclaration != null)
				{
					// Get all base classes
					foreach (TypeDeclarationStatement Base in TypeDeclaration.GetAllBases())
					{
						foreach (CompletionPair Completion in GetCompletionsForContainer(((BasicStatement)Base).Scope))
						{
							yield return Completion;
						}
					}
				}
			}
			else if (Package != null)
			{
				foreach (ISymbol MemberSymbol in Package.Symbols.GetAllSymbols())
				{
					if (MemberSymbol is Module)
					{
						// Modules are shown by the last part of their dotted name, with the full
						// name and file path in the description.
						yield return new CompletionPair(new Completion(LastPartOfName(MemberSymbol.GetName()), LastPartOfName(MemberSymbol.GetName()), "Module " + ParseExtensions.GetName((IScope)MemberSymbol) + " located at " + ((Module)MemberSymbol).FilePath + ".", ImageManager.GetImage(ImageNames.SourceImport), "Module"), MemberSymbol);
					}

					if (MemberSymbol is Package)
					{
						yield return new CompletionPair(new Completion(MemberSymbol.GetName(), MemberSymbol.GetName(), "Package " + ((Package)MemberSymbol).Name + ". Contains " + ((Package)MemberSymbol).Symbols.GetAllSymbols().Count() + " modules or packages.", ImageManager.GetImage(ImageNames.FolderImport), "Package"), MemberSymbol);
					}
				}
			}
			else if (Container is UnknownSymbol)
			{
				foreach (ISymbol MemberSymbol in ((UnknownSymbol)Container).Symbols.GetAllSymbols())
				{
					yield return new CompletionPair(new Completion(MemberSymbol.GetName(), MemberSymbol.GetName(), DocumentationHelper.GetDescription(MemberSymbol, true, true, true, new string[0]), null, "Unknown Symbol"), MemberSymbol);
				}
			}
			else
			{
				throw new NotSupportedException("Did not expect symbol container of type " + Container.GetType().Name + ".");
			}
		}

		/// <summary>
		/// Orders by display text with null first, using the invariant culture. Equality and
		/// hashing also use display text only, so two completions with the same name but different
		/// descriptions count as duplicates.
		/// </summary>
		private class CompletionComparer : IComparer<Completion>, IEqualityComparer<Completion>
		{
			public int Compare(Completion x, Completion y)
			{
				IComparable<string> left = x.DisplayText;
				string right = y.DisplayText;

				if (left == null && right != null)
				{
					return -1;
				}
				else if (left != null && right == null)
				{
					return 1;
				}
				else if (left == null && right == null)
				{
					return 0;
				}
				else
				{
					return StringComparer.InvariantCulture.Compare(left, right);
				}
			}

			public bool Equals(Completion x, Completion y)
			{
				return x.DisplayText == y.DisplayText;
			}

			public int GetHashCode(Completion obj)
			{
				if (obj.DisplayText != null)
				{
					return obj.DisplayText.GetHashCode();
				}
				else
				{
					return "".GetHashCode();
				}
			}
		}

		/// <summary>
		/// "std.stdio" gives "stdio"; a name without a dot is returned unchanged and untrimmed.
		/// </summary>
		private static string LastPartOfName(string Name)
		{
			int Dot = Name.LastIndexOf('.');

			// Last part of name?
			if (Dot != -1)
			{
				Name = Name.Substring(Dot + 1).Trim();
			}

			return Name;
		}

		/// <summary>
		/// Lists folders and source files that could complete the module path typed so far,
		/// searching every include path.
		/// </summary>
		private static IEnumerable<Completion> GetImports(TokenStreamSegment Stream, IScope Scope)
		{
			// Consume the 'import' token
			Stream.ReadUntilMatch(new string[] { "import" }, ParserTokenType.Keyword, 1, false).EatValues();
			
			// Advance past the '.'
			Stream.Advance();

			// Read the current qualified identifier
			string QualifiedName = Calvenex.VSDP.Parser.Parser.ReadQualifiedIdentifier(Stream, Scope, -1);
			string FilePath = "";

			// Every part except the last becomes a relative folder path, since the last part is
			// the one still being typed: "std.stdio" gives "std\", and a single part gives an
			// empty path, so Path.Combine returns the include path itself.
			string[] Dots = QualifiedName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < Dots.Length - 1; ++i)
			{
				FilePath += Dots[i] + '\\';
			}

			// Look through the include paths for paths matching this package qualified name
			foreach (string P in PathManager.GetIncludePaths())
			{
				string FullPath = System.IO.Path.Combine(P, FilePath);
				if (!Directory.Exists(FullPath))
				{
					continue;
				}

				// Subfolders can continue the dotted path, so they are listed as packages
				// alongside the .d sources and .di definition files; names repeated across include
				// paths are merged later by the caller's Distinct.
				foreach (string DirectoryPath in Directory.GetDirectories(FullPath))
				{
					string DirectoryName = new DirectoryInfo(DirectoryPath).Name;
					yield return new Completion(DirectoryName, DirectoryName, Path.Combine(FullPath, DirectoryName), ImageManager.GetImage(ImageNames.FolderImport), "Folder");
				}

				foreach (string SourceFile in Directory.GetFiles(FullPath, "*.d", SearchOption.TopDirectoryOnly))
				{
					string SourceFileName = Path.GetFileNameWithoutExtension(SourceFile);
					yield return new Completion(SourceFileName, SourceFileName, Path.Combine(FullPath, Path.GetFileName(SourceFile)), ImageManager.GetImage(ImageNames.SourceImport), "Source File");
				}

				foreach (string SourceFile in Directory.GetFiles(FullPath, "*.di", SearchOption.TopDirectoryOnly))
				{
					string SourceFileName = Path.GetFileNameWithoutExtension(SourceFile);
					yield return new Completion(SourceFileName, SourceFileName, Path.Combine(FullPath, Path.GetFileName(SourceFile)), ImageManager.GetImage(ImageNames.DefinitionImport), "Definition File");
				}
			}

			yield break;
		}

		private static bool IsKeywordValid(IScope Scope, string Keyword)
		{
            return true;
        }
    }
}
