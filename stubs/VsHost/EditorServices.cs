// Stands in for the editor services Visual Studio exports through MEF to editor extensions: the
// classification type registry (filled from the ClassificationTypeDefinition exports), the text
// search service, the word navigator and its selector, and the text buffer factory. Each does its
// plain work; members nothing in the project calls throw.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace VsHost
{
    /// <summary>
    /// Classification types by name (case-insensitive), made from the composed definitions: a
    /// definition's [Name] is the type, its [BaseDefinition]s its bases.
    /// </summary>
    [Export(typeof(IClassificationTypeRegistryService))]
    public class EditorClassificationTypeRegistry : IClassificationTypeRegistryService
    {
        /// <summary>
        /// Serves MEF imports with editor services built from plain code. The registry turns
        /// composed ClassificationTypeDefinition metadata into types on first lookup and creates
        /// any undefined base by name. Search runs a .NET Regex over the whole snapshot text and
        /// checks whole words with a navigator. The selector hands each buffer one cached word
        /// navigator, and the factory builds buffers with its own fixed content types.
        /// </summary>
        private readonly Dictionary<string, IClassificationType> Types = new Dictionary<string, IClassificationType>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IEnumerable<string>> Definitions = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);

        [ImportingConstructor]
        public EditorClassificationTypeRegistry([ImportMany] IEnumerable<Lazy<ClassificationTypeDefinition, IDictionary<string, object>>> Definitions)
        {
            foreach (var Definition in Definitions)
            {
                var Name = EditorHost.MetadataStrings(Definition.Metadata, "Name").FirstOrDefault();
                if (Name != null)
                    this.Definitions[Name] = EditorHost.MetadataStrings(Definition.Metadata, "BaseDefinition");
            }
        }

        public IClassificationType GetClassificationType(string type)
        {
            IClassificationType Type;
            if (Types.TryGetValue(type, out Type))
                return Type;
            IEnumerable<string> Bases;
            if (!Definitions.TryGetValue(type, out Bases))
                return null;
            return Types[type] = new EditorType(type, Bases.Select(b => (EditorType)(GetClassificationType(b) ?? CreateClassificationType(b, new IClassificationType[0]))));
        }

        public IClassificationType CreateClassificationType(string type, IEnumerable<IClassificationType> baseTypes)
        {
            if (Types.ContainsKey(type))
                throw new InvalidOperationException("The classification type '" + type + "' already exists.");
            return Types[type] = new EditorType(type, baseTypes.Cast<EditorType>());
        }

        public IClassificationType CreateTransientClassificationType(IEnumerable<IClassificationType> baseTypes) { throw new NotSupportedException(); }
        public IClassificationType CreateTransientClassificationType(params IClassificationType[] baseTypes) { throw new NotSupportedException(); }
        public ILayeredClassificationType GetClassificationType(ClassificationLayer layer, string type) { throw new NotSupportedException(); }
        public ILayeredClassificationType CreateClassificationType(ClassificationLayer layer, string type, IEnumerable<IClassificationType> baseTypes) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Finds text in a snapshot: plain or regular expression, case-sensitive or not, whole words
    /// (word bounds from the given navigator, else from identifier characters), forward or reverse.
    /// </summary>
    [Export(typeof(ITextSearchService))]
    public class EditorTextSearchService : ITextSearchService
    {
        public Collection<SnapshotSpan> FindAll(FindData findData)
        {
            var Snapshot = findData.TextSnapshotToSearch;
            var Text = Snapshot.GetText();
            var Options = findData.FindOptions;
            var Pattern = (Options & FindOptions.UseRegularExpressions) != 0 ? findData.SearchString : Regex.Escape(findData.SearchString);
            var Expression = new Regex(Pattern, (Options & FindOptions.MatchCase) != 0 ? RegexOptions.None : RegexOptions.IgnoreCase);
            var Found = new Collection<SnapshotSpan>();
            foreach (Match Match in Expression.Matches(Text))
            {
                if (Match.Length == 0)
                    continue;
                var Span = new SnapshotSpan(Snapshot, Match.Index, Match.Length);
                if ((Options & FindOptions.WholeWord) != 0 && !IsWholeWord(Span, findData.TextStructureNavigator))
                    continue;
                Found.Add(Span);
            }
            return Found;
        }

        private static bool IsWholeWord(SnapshotSpan Span, ITextStructureNavigator Navigator)
        {
            if (Navigator != null)
            {
                var Start = Navigator.GetExtentOfWord(Span.Start).Span;
                var End = Navigator.GetExtentOfWord(Span.End - 1).Span;
                return Start.Start == Span.Start && End.End == Span.End;
            }
            var Snapshot = Span.Snapshot;
            return (Span.Start.Position == 0 || !EditorTextStructureNavigator.IsWordChar(Snapshot[Span.Start - 1]))
                && (Span.End.Position == Snapshot.Length || !EditorTextStructureNavigator.IsWordChar(Snapshot[Span.End]));
        }

        public SnapshotSpan? FindNext(int startIndex, bool wraparound, FindData findData) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Words are runs of letters, digits and underscores; a run of blanks is an insignificant
    /// extent; any other character is a word of its own.
    /// </summary>
    public class EditorTextStructureNavigator : ITextStructureNavigator
    {
        public EditorTextStructureNavigator(IContentType ContentType)
        {
            this.ContentType = ContentType;
        }

        public IContentType ContentType { get; private set; }

        internal static bool IsWordChar(char C)
        {
            return char.IsLetterOrDigit(C) || C == '_';
        }

        public TextExtent GetExtentOfWord(SnapshotPoint currentPosition)
        {
            var Snapshot = currentPosition.Snapshot;
            int Position = currentPosition.Position;
            if (Position >= Snapshot.Length)
                return new TextExtent(new SnapshotSpan(currentPosition, 0), false);
            char C = Snapshot[Position];
            Func<char, bool> Same;
            bool Significant = true;
            if (IsWordChar(C))
                Same = IsWordChar;
            else if (C == ' ' || C == '\t')
            {
                Same = c => c == ' ' || c == '\t';
                Significant = false;
            }
            else
                return new TextExtent(new SnapshotSpan(currentPosition, 1), C != '\r' && C != '\n');
            int Start = Position, End = Position + 1;
            while (Start > 0 && Same(Snapshot[Start - 1]))
                Start--;
            while (End < Snapshot.Length && Same(Snapshot[End]))
                End++;
            return new TextExtent(new SnapshotSpan(Snapshot, Start, End - Start), Significant);
        }

        public SnapshotSpan GetSpanOfEnclosing(SnapshotSpan activeSpan) { throw new NotSupportedException(); }
        public SnapshotSpan GetSpanOfFirstChild(SnapshotSpan activeSpan) { throw new NotSupportedException(); }
        public SnapshotSpan GetSpanOfNextSibling(SnapshotSpan activeSpan) { throw new NotSupportedException(); }
        public SnapshotSpan GetSpanOfPreviousSibling(SnapshotSpan activeSpan) { throw new NotSupportedException(); }
    }

    [Export(typeof(ITextStructureNavigatorSelectorService))]
    public class EditorTextStructureNavigatorSelector : ITextStructureNavigatorSelectorService
    {
        public ITextStructureNavigator GetTextStructureNavigator(ITextBuffer textBuffer)
        {
            // No ITextStructureNavigatorProvider exports are consulted, unlike the editor's
            // selector, which picks a navigator by content type; every buffer gets the word
            // navigator here, stored as a singleton property so repeated calls on one buffer give
            // the same instance.
            return textBuffer.Properties.GetOrCreateSingletonProperty(() => new EditorTextStructureNavigator(textBuffer.ContentType));
        }

        public ITextStructureNavigator CreateTextStructureNavigator(ITextBuffer textBuffer, IContentType contentType)
        {
            return new EditorTextStructureNavigator(contentType);
        }
    }

    [Export(typeof(ITextBufferFactoryService))]
    public class EditorTextBufferFactory : ITextBufferFactoryService
    {
        public EditorTextBufferFactory()
        {
            var Text = new EditorType("text", new[] { new EditorType("any", null) });
            TextContentType = Text;
            PlaintextContentType = new EditorType("plaintext", new[] { Text });
            InertContentType = new EditorType("inert", null);
        }

        public IContentType TextContentType { get; private set; }
        public IContentType PlaintextContentType { get; private set; }
        public IContentType InertContentType { get; private set; }

        /// <summary>
        /// This event is never raised here, whereas the editor's factory raises it for each buffer
        /// it creates.
        /// </summary>
        public event EventHandler<TextBufferCreatedEventArgs> TextBufferCreated;

        public ITextBuffer CreateTextBuffer(string text, IContentType contentType)
        {
            return new EditorTextBuffer(text, contentType);
        }

        public ITextBuffer CreateTextBuffer() { throw new NotSupportedException(); }
        public ITextBuffer CreateTextBuffer(IContentType contentType) { throw new NotSupportedException(); }
        public ITextBuffer CreateTextBuffer(TextReader reader, IContentType contentType) { throw new NotSupportedException(); }
    }
}
