using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PackageUtils;
using VSDP.Common;

namespace Calvenex.VSDP.Parser
{
	/// <summary>
	/// Utility class to manage scopes existing in a single D source file.
	/// Scopes only contain information about a single file, and nothing more.
	/// </summary>
	public static class FileScopeManager
	{
		/// <summary>
		/// Cache for scopes.
		/// </summary>
		private static Dictionary<string, ParsedFile> CreatedScopes = new Dictionary<string, ParsedFile>();

		/// <summary>
		/// Set only by LoadAllScopes, which then returns early on every later call.
		/// </summary>
		private static bool IsCacheLoaded = false; // Whether or not the parse cache is loaded.

		private static VSDPOptions.OptionWrapper<bool> AllowFullCacheOption = VSDPOptions.CreateWrapper<bool>("AllowFullCache", true);

		/// <summary>
		/// Object.d module.
		/// </summary>
		public static readonly Module ObjectModule;

		/// <summary>
		/// Gets the absolute file path to the given file.
		/// </summary>
		/// <param name="FilePath">Path to the file.</param>
		/// <returns>Absolute, lowercased path used as the cache key.</returns>
		private static string GetScopePath(string FilePath)
		{
			// Lower-cased full paths make the cache keys case-insensitive, so different spellings
			// of one file share one entry.
			return Path.GetFullPath(FilePath).ToLower().Trim();
		}

		private static string GetScopePath(Module Scope)
		{
			return GetScopePath(Scope.FilePath);
		}

		/// <summary>
		/// object.di is parsed before the primitives are appended, and this runs on first use of
		/// any member of this class.
		/// </summary>
		static FileScopeManager()
		{
			// Get base scope
			ObjectModule = GetScope(PathManager.SourcePath + @"\druntime\import\object.di", ParseStyle.Identifiers);
			Parser.AppendPrimitives();
		}

		/// <summary>
		/// Gets all the scopes within the user's project.
		/// </summary>
		/// <returns>List of all created scopes in user project.</returns>
		public static IEnumerable<Module> GetAllScopes()
		{
			bool AllowCache = AllowFullCacheOption.Value;

			foreach (string FilePath in GetFilesInIncludePaths())
			{
				// When the full cache is disabled, only files that were already parsed are
				// returned, and nothing new is parsed.
				if (AllowCache || ScopeExists(FilePath))
					yield return GetScope(FilePath, ParseStyle.Identifiers);
			}
		}

		public static IEnumerable<string> GetFilesInIncludePaths()
		{
			HashSet<string> Visited = new HashSet<string>();

			// Go through every include path
			foreach (string RootDirectory in PathManager.GetIncludePaths())
			{
				if (!Directory.Exists(RootDirectory))
					continue;

				// Fetch all files in the given directory.
				foreach (string File in Directory.GetFiles(RootDirectory, "*.d*", SearchOption.AllDirectories))
				{
					string Extension = Path.GetExtension(File);
					// The glob "*.d*" also matches extensions such as .dll, so only .d and .di are
					// kept.
					if (Extension != ".d" && Extension != ".di" && Extension != "d" && Extension != "di")
						continue;

					// Make sure it hasn't been parsed yet
					string Name = Path.GetFullPath(Path.GetDirectoryName(File) + "\\" + Path.GetFileNameWithoutExtension(File)).ToLower();
					// The key leaves out the extension, so when a .d and a .di file share a name
					// only the first one found is returned.
					if (Visited.Contains(Name))
						continue;

					Visited.Add(Name);
					yield return File;
				}
			}
		}

		public static void LoadAllScopes()
		{
			if (AllowFullCacheOption != null && !AllowFullCacheOption.Value)
				return;

			if (IsCacheLoaded)
				return;

			Stopwatch Stopwatch = Stopwatch.StartNew();

			IsCacheLoaded = true;

			// The modules of the include paths come from the parse cache, which parses and writes
			// the ones it lacks; a module already parsed here is kept.
			foreach (Module Module in ParsedScopeCacher.GetAllScopes())
			{
				if (!CreatedScopes.ContainsKey(GetScopePath(Module)))
				{
					CreatedScopes.Add(GetScopePath(Module), new ParsedFile(Module, ParseStyle.Identifiers));
					PackageManager.AppendModule(Module);
				}
			}

			Stopwatch.Stop();

			OutputWindow.Parser.WriteLine("Loading scopes from file took " + Stopwatch.Elapsed.TotalMilliseconds + " milliseconds.");
		}

		/// <summary>
		/// Gets an existing scope parsed from a source file if it exists in the scope cache.
		/// If not, a new scope is created, added to the cache, and returned.
		/// </summary>
		/// <param name="FilePath">Absolute path to the file to retrieve.</param>
		/// <returns>Scope associated with the specified file.</returns>
		public static Module GetScope(string FilePath, ParseStyle ParseType)
		{
			// The cache key form is also the path that is read, so extension checks run on the
			// lower-cased path.
			FilePath = GetScopePath(FilePath);
			string Extension = Path.GetExtension(FilePath);
			if (Extension != "d" && Extension != ".d" &&
				Extension != "di" && Extension != ".di")
				throw new ArgumentException("'" + FilePath + "' was not a valid D source file.");

			ParsedFile File;
			// A new entry starts at ParseStyle.None, so the EnsureParsed call below always does
			// the first parse.
			if (!CreatedScopes.TryGetValue(FilePath, out File))
			{
				// Scan the document and get the tokens in a scope that begins at character 0.
				string Text = System.IO.File.ReadAllText(FilePath);
				TokenStream stream = Scanner.Scan(Text, FilePath);
				TokenStreamSegment Tokens = new TokenStreamSegment(stream, 0, stream.Count);

				// Parse the module
                File = new ParsedFile(new Module(FilePath, Tokens), ParseStyle.None);

				CreatedScopes.Add(FilePath, File);
			}

            // Ensure that the file is parsed with the given style
            EnsureParsed(File, ParseType);

            return File.File;
		}

        /// <summary>
        /// Reparses the given scope with the new style. Cannot be called if the file is currently
        /// being reparsed.
        /// </summary>
        /// <param name="Scope">Scope to reparse.</param>
        /// <param name="Style">New style</param>
        public static void ReparseScope(Module Scope, ParseStyle Style)
        {
            // Locks on the module object itself; the cache dictionary is not locked here.
            lock (Scope)
            {
                string Path = GetScopePath(Scope.FilePath);

                // Ensure exists
                ParsedFile File;
                // Scopes that were never cached are ignored.
                if (!CreatedScopes.TryGetValue(Path, out File))
                    return;

                // Modify state
                File.Style = ParseStyle.None;

                // Remove children
                var ChildScopes = Scope.GetChildScopes().ToList();
                ChildScopes.ForEach(i => Scope.RemoveScope(i));

                // Remove statements
                var ChildStatements = Scope.GetStatements().ToList();
                ChildStatements.ForEach(i => Scope.RemoveStatement(i));

                // Clear unique symbols
                Scope.Symbols.Clear();

                // Clear errors
                ErrorHandler.RemoveAll(c => c.ErrorType != ErrorType.Exception && (c.ModulePath == null || c.ModulePath.Equals(Scope.FilePath, StringComparison.InvariantCultureIgnoreCase)));
                // Each error is removed from the global handler while the list is being cleared.
                Scope.Errors.RemoveAll(c =>
                    {
                        ErrorHandler.RemoveError(c);
                        return true;
                    });
                Scope.Errors.Clear();

                // Modify spans
                ScopeStringBuffer Span = Scope.Span.GetFullText();
                // ClearSpans is non-public, so it is reached through reflection; renaming it
                // breaks this call at runtime.
                Span.GetType().GetMethod("ClearSpans",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Span, null);

                // Update tokens
                string Text = Scope.Span.GetFullText().ToString();
                TokenStream Tokens = Scanner.Scan(Text, Scope.FilePath);
                Scope.Tokens = new TokenStreamSegment(Tokens, 0, Tokens.Count);

                // Reparse
                EnsureParsed(File, Style);
            }
        }

        /// <summary>
        /// Ensures that the given file is correctly parsed.
        /// </summary>
        /// <param name="File">Parsed file to ensure is parsed.</param>
        /// <param name="Style">Parse style necessary.</param>
        private static void EnsureParsed(ParsedFile File, ParseStyle Style)
        {
            // Already parsed
            if (File.Style >= Style)
                return;

            Module Module = File.File;

            // Lower to higher is a simple matter of re-parsing the file.
            if (Style == ParseStyle.Identifiers)
            {
                File.Style = ParseStyle.Identifiers;
                Parser.ParseModule(Module, ParseStyle.Identifiers);
            }

            // Higher to lower results in a complete reset of the scope.
            else if (Style == ParseStyle.Full)
            {
                // Full replacement required.
                if (File.Style == ParseStyle.Identifiers)
                {
                    // The style is set before ReparseScope, which resets it to None and then calls
                    // back here to do a plain full parse.
                    File.Style = ParseStyle.Full;
                    FileScopeManager.ReparseScope(Module, ParseStyle.Full);
                }

                // We need to perform a full reparse.
                else
                {
                    File.Style = ParseStyle.Full;
                    Parser.ParseModule(Module, ParseStyle.Full);
                }
            }
        }

        /// <summary>
        /// Returns whether or not a file has been parsed and exists in the cache.
        /// </summary>
        /// <param name="FilePath">Path to the file to check.</param>
        /// <returns>Whether the file exists in the cache.</returns>
        public static bool ScopeExists(string FilePath)
        {
            return CreatedScopes.ContainsKey(GetScopePath(FilePath));
        }

        /// <summary>
        /// Pairs a cached module with the deepest parse style applied to it so far.
        /// </summary>
        private class ParsedFile
        {
            public readonly Module File;
            public ParseStyle Style;

            internal ParsedFile(Module File, ParseStyle Style)
            {
                this.File = File;
                this.Style = Style;
            }
        }
	}
}
