// Stands in for the part of Visual Studio's editor that hosts editor extensions: composes the
// extensions' MEF exports with the stand-in editor services (System.ComponentModel.Composition),
// opens a file into a text buffer (with its ITextDocument) and a text view, and asks the composed
// classifier and tagger providers whose content type and tag type fit, as the editor does when it
// shows a document. What a provider or tagger throws is logged and the others go on, as in the editor.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace VsHost
{
    public class EditorHost
    {
        public readonly CompositionContainer Container;
        public readonly List<string> Errors = new List<string>();
        private readonly Dictionary<string, IContentType> ContentTypes = new Dictionary<string, IContentType>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Composes the stand-in editor's exports with those of the given extension assemblies.
        /// </summary>
        public EditorHost(params Assembly[] Extensions)
        {
            var Catalog = new AggregateCatalog();
            Catalog.Catalogs.Add(new AssemblyCatalog(typeof(EditorHost).Assembly));
            foreach (var Extension in Extensions.Distinct())
                Catalog.Catalogs.Add(new AssemblyCatalog(Extension));
            Container = new CompositionContainer(Catalog);
        }

        internal static IEnumerable<string> MetadataStrings(IDictionary<string, object> Metadata, string Key)
        {
            object Value;
            if (!Metadata.TryGetValue(Key, out Value) || Value == null)
                return new string[0];
            if (Value is string)
                return new[] { (string)Value };
            return ((System.Collections.IEnumerable)Value).Cast<object>().Where(v => v != null).Select(v => v.ToString()).ToArray();
        }

        internal static IEnumerable<Type> MetadataTypes(IDictionary<string, object> Metadata, string Key)
        {
            object Value;
            if (!Metadata.TryGetValue(Key, out Value) || Value == null)
                return new Type[0];
            if (Value is Type)
                return new[] { (Type)Value };
            return ((System.Collections.IEnumerable)Value).OfType<Type>().ToArray();
        }

        internal void Log(string What, Exception Error)
        {
            var Message = What + ": " + Error.GetType().Name + ": " + Error.Message;
            Errors.Add(Message);
            Console.Error.WriteLine(Message);
        }

        /// <summary>
        /// The content type of the given name with its bases, from the composed ContentTypeDefinitions;
        /// a name that no definition holds gets a type of its own with no bases.
        /// </summary>
        public IContentType GetContentType(string Name)
        {
            IContentType Type;
            if (ContentTypes.TryGetValue(Name, out Type))
                return Type;
            var Definition = Container.GetExports<ContentTypeDefinition, IDictionary<string, object>>()
                .FirstOrDefault(d => MetadataStrings(d.Metadata, "Name").Contains(Name, StringComparer.OrdinalIgnoreCase));
            var Bases = Definition == null ? new string[0] : MetadataStrings(Definition.Metadata, "BaseDefinition");
            return ContentTypes[Name] = new EditorContentType(Name, Bases.Select(GetContentType).ToList());
        }

        /// <summary>
        /// The content type the composed FileExtensionToContentTypeDefinitions map the file's extension
        /// to, "text" when none does.
        /// </summary>
        public IContentType GetContentTypeForFile(string FilePath)
        {
            var Extension = Path.GetExtension(FilePath);
            var Mapping = Container.GetExports<FileExtensionToContentTypeDefinition, IDictionary<string, object>>()
                .FirstOrDefault(d => MetadataStrings(d.Metadata, "FileExtension").Any(e => string.Equals("." + e.TrimStart('.'), Extension, StringComparison.OrdinalIgnoreCase)));
            var Name = Mapping == null ? null : MetadataStrings(Mapping.Metadata, "ContentTypes").FirstOrDefault();
            return GetContentType(Name ?? "text");
        }

        /// <summary>
        /// Opens a file as the editor does: its text in a buffer carrying its ITextDocument, and a view
        /// over the buffer. ContentTypeName overrides the content type found from the extension.
        /// </summary>
        public EditorDocument Open(string FilePath, string ContentTypeName = null)
        {
            FilePath = Path.GetFullPath(FilePath);
            var ContentType = ContentTypeName != null ? GetContentType(ContentTypeName) : GetContentTypeForFile(FilePath);
            var Factory = Container.GetExportedValue<ITextBufferFactoryService>();
            var Buffer = Factory.CreateTextBuffer(File.ReadAllText(FilePath), ContentType);
            var Document = new EditorTextDocument(FilePath, Buffer);
            Buffer.Properties.AddProperty(typeof(ITextDocument), Document);
            return new EditorDocument(this, Document, new EditorTextView(Buffer));
        }
    }

    /// <summary>
    /// An open document: its buffer, its view, and what the composed providers give for it. Each
    /// provider is asked once per document, as the editor's aggregators do.
    /// </summary>
    public class EditorDocument
    {
        public readonly EditorHost Host;
        public readonly ITextDocument Document;
        public readonly ITextBuffer Buffer;
        public readonly EditorTextView View;
        private readonly Dictionary<object, object> Created = new Dictionary<object, object>();

        internal EditorDocument(EditorHost Host, ITextDocument Document, EditorTextView View)
        {
            this.Host = Host;
            this.Document = Document;
            Buffer = Document.TextBuffer;
            this.View = View;
        }

        private bool Fits(IDictionary<string, object> Metadata)
        {
            return EditorHost.MetadataStrings(Metadata, "ContentTypes").Any(Buffer.ContentType.IsOfType);
        }

        private TResult Once<TResult>(object Provider, Func<TResult> Create) where TResult : class
        {
            object Made;
            if (!Created.TryGetValue(Provider, out Made))
                Created[Provider] = Made = Create();
            return Made as TResult;
        }

        public IList<IClassifier> Classifiers()
        {
            var Classifiers = new List<IClassifier>();
            foreach (var Provider in Host.Container.GetExports<IClassifierProvider, IDictionary<string, object>>().Where(p => Fits(p.Metadata)))
            {
                try
                {
                    var Classifier = Once(Provider.Value, () => Provider.Value.GetClassifier(Buffer));
                    if (Classifier != null)
                        Classifiers.Add(Classifier);
                }
                catch (Exception Error)
                {
                    Host.Log(Provider.Value.GetType().Name, Error);
                }
            }
            return Classifiers;
        }

        /// <summary>
        /// The classification spans every classifier gives for the whole current text.
        /// </summary>
        public IList<ClassificationSpan> GetClassificationSpans()
        {
            var Snapshot = Buffer.CurrentSnapshot;
            var Spans = new List<ClassificationSpan>();
            foreach (var Classifier in Classifiers())
            {
                try
                {
                    Spans.AddRange(Classifier.GetClassificationSpans(new SnapshotSpan(Snapshot, 0, Snapshot.Length)));
                }
                catch (Exception Error)
                {
                    Host.Log(Classifier.GetType().Name, Error);
                }
            }
            return Spans;
        }

        /// <summary>
        /// The taggers of every buffer and view tagger provider whose content type fits and whose
        /// declared tag type is a T.
        /// </summary>
        public IList<ITagger<T>> Taggers<T>() where T : ITag
        {
            var Taggers = new List<ITagger<T>>();
            Func<IDictionary<string, object>, bool> Wanted = m => Fits(m) && EditorHost.MetadataTypes(m, "TagTypes").Any(t => typeof(T).IsAssignableFrom(t));
            foreach (var Provider in Host.Container.GetExports<ITaggerProvider, IDictionary<string, object>>().Where(p => Wanted(p.Metadata)))
            {
                try
                {
                    var Tagger = Once(Tuple.Create(Provider.Value, typeof(T)), () => Provider.Value.CreateTagger<T>(Buffer));
                    if (Tagger != null)
                        Taggers.Add(Tagger);
                }
                catch (Exception Error)
                {
                    Host.Log(Provider.Value.GetType().Name, Error);
                }
            }
            foreach (var Provider in Host.Container.GetExports<IViewTaggerProvider, IDictionary<string, object>>().Where(p => Wanted(p.Metadata)))
            {
                try
                {
                    var Tagger = Once(Tuple.Create(Provider.Value, typeof(T)), () => Provider.Value.CreateTagger<T>(View, Buffer));
                    if (Tagger != null)
                        Taggers.Add(Tagger);
                }
                catch (Exception Error)
                {
                    Host.Log(Provider.Value.GetType().Name, Error);
                }
            }
            return Taggers;
        }

        /// <summary>
        /// The tags every fitting tagger gives for the whole current text.
        /// </summary>
        public IList<ITagSpan<T>> GetTags<T>() where T : ITag
        {
            var Snapshot = Buffer.CurrentSnapshot;
            var Spans = new NormalizedSnapshotSpanCollection(new SnapshotSpan(Snapshot, 0, Snapshot.Length));
            var Tags = new List<ITagSpan<T>>();
            foreach (var Tagger in Taggers<T>())
            {
                try
                {
                    Tags.AddRange(Tagger.GetTags(Spans));
                }
                catch (Exception Error)
                {
                    Host.Log(Tagger.GetType().Name, Error);
                }
            }
            return Tags;
        }
    }
}
