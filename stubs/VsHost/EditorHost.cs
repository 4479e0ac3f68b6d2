// Stands in for the part of Visual Studio's editor that hosts editor extensions: composes their MEF
// exports with the stand-in editor services and opens a file into a buffer and view with them.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Language.Intellisense;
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
                Catalog.Catalogs.Add(CatalogOf(Extension));
            Container = new CompositionContainer(Catalog);
        }

        /// <summary>
        /// The assembly's parts; when some of its types cannot load here (those built on WPF), the
        /// parts among the types that do, the others being logged as skipped.
        /// </summary>
        private ComposablePartCatalog CatalogOf(Assembly Extension)
        {
            try
            {
                Extension.GetTypes();
                return new AssemblyCatalog(Extension);
            }
            catch (ReflectionTypeLoadException Error)
            {
                var Loaded = Error.Types.Where(t => t != null && CanReflect(t)).ToList();
                Errors.Add(Extension.GetName().Name + ": " + (Error.Types.Length - Loaded.Count) + " types not loaded (WPF), their parts skipped");
                return new TypeCatalog(Loaded);
            }
        }

        /// <summary>
        /// Whether the composition can read the type's members and attributes here.
        /// </summary>
        private static bool CanReflect(Type Type)
        {
            const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            try
            {
                Type.GetCustomAttributes(true);
                Type.GetConstructors(All);
                foreach (var Member in Type.GetProperties(All).Cast<MemberInfo>().Concat(Type.GetFields(All)).Concat(Type.GetMethods(All)))
                    Member.GetCustomAttributes(true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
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
            return ContentTypes[Name] = new EditorType(Name, Bases.Select(GetContentType).Cast<EditorType>().ToList());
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
        /// Opens a file as the editor does: its text in a buffer carrying its ITextDocument, a view
        /// over the buffer, and the view's classifiers and taggers. ContentTypeName overrides the content type found from the extension.
        /// </summary>
        public EditorDocument Open(string FilePath, string ContentTypeName = null)
        {
            FilePath = Path.GetFullPath(FilePath);
            var ContentType = ContentTypeName != null ? GetContentType(ContentTypeName) : GetContentTypeForFile(FilePath);
            var Factory = Container.GetExportedValue<ITextBufferFactoryService>();
            var Buffer = Factory.CreateTextBuffer(File.ReadAllText(FilePath), ContentType);
            var Document = new EditorTextDocument(FilePath, Buffer);
            Buffer.Properties.AddProperty(typeof(ITextDocument), Document);
            var Opened = new EditorDocument(this, Document, new EditorTextView(Buffer));
            Opened.OpenParts();
            return Opened;
        }
    }

    /// <summary>
    /// An open document: its buffer, its view, and what the composed providers give for it. Each
    /// provider is asked once per document (per tag type), as the editor's aggregators do.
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
        /// Makes what the editor makes when a view opens: the classifiers, a tagger from every
        /// buffer and view tagger provider whose content type fits, for each tag type it declares,
        /// and the IntelliSense controllers.
        /// </summary>
        internal void OpenParts()
        {
            Classifiers();
            Taggers<ITag>();
            Controllers();
        }

        /// <summary>
        /// The controller of every IntelliSense controller provider whose content type fits, for
        /// the view with its buffer as the subject buffer.
        /// </summary>
        public IList<IIntellisenseController> Controllers()
        {
            var Controllers = new List<IIntellisenseController>();
            foreach (var Provider in Host.Container.GetExports<IIntellisenseControllerProvider, IDictionary<string, object>>().Where(p => Fits(p.Metadata)))
            {
                try
                {
                    var Controller = Once(Provider.Value, () => Provider.Value.TryCreateIntellisenseController(View, new List<ITextBuffer> { Buffer }));
                    if (Controller != null)
                        Controllers.Add(Controller);
                }
                catch (Exception Error)
                {
                    Host.Log(Provider.Value.GetType().Name, Error);
                }
            }
            return Controllers;
        }

        /// <summary>
        /// The taggers of every buffer and view tagger provider whose content type fits and whose
        /// declared tag type is a T, each made once for its declared tag type.
        /// </summary>
        public IList<ITagger<T>> Taggers<T>() where T : ITag
        {
            var Taggers = new List<ITagger<T>>();
            var Providers = Host.Container.GetExports<ITaggerProvider, IDictionary<string, object>>().Select(p => Tuple.Create((object)p.Value, p.Metadata))
                .Concat(Host.Container.GetExports<IViewTaggerProvider, IDictionary<string, object>>().Select(p => Tuple.Create((object)p.Value, p.Metadata)));
            foreach (var Provider in Providers.Where(p => Fits(p.Item2)))
            {
                foreach (var TagType in EditorHost.MetadataTypes(Provider.Item2, "TagTypes").Where(t => typeof(T).IsAssignableFrom(t)))
                {
                    var Tagger = Once(Tuple.Create(Provider.Item1, TagType), () => CreateTagger(Provider.Item1, TagType)) as ITagger<T>;
                    if (Tagger != null)
                        Taggers.Add(Tagger);
                }
            }
            return Taggers;
        }

        private object CreateTagger(object Provider, Type TagType)
        {
            try
            {
                if (Provider is IViewTaggerProvider)
                    return typeof(IViewTaggerProvider).GetMethod("CreateTagger").MakeGenericMethod(TagType).Invoke(Provider, new object[] { View, Buffer });
                return typeof(ITaggerProvider).GetMethod("CreateTagger").MakeGenericMethod(TagType).Invoke(Provider, new object[] { Buffer });
            }
            catch (TargetInvocationException Error)
            {
                Host.Log(Provider.GetType().Name, Error.InnerException);
                return null;
            }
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
