using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Calvenex.VSDP.Parser;
using VSDP.Common;
using Math = System.Math;

namespace Calvenex.VSDP.EditorExtensions
{
    public static class ImageManager
    {
        /// <summary>
        /// Order matters: a member's index here is the offset added to an image's enum value, so
        /// reordering this array remaps every icon and every resource name loaded in
        /// GenerateImages.
        /// </summary>
        private static readonly Modifier[] ValidModifierImages = { Modifier.Public, Modifier.Protected, Modifier.Private, Modifier.Final, Modifier.Package };
        private static readonly Dictionary<int, ImageSource> Images = GenerateImages();

        public static ImageSource GetImage(ImageNames Name)
        {
            return Images[(int)Name];
        }

        public static ImageSource GetImageForStatement(IStatement Statement)
        {
            if (Statement == null)
            {
                return null;
            }

            //Finds the first valid modifier of the statement
            int ValidModifierAddition = 0;
            for (int I = 0; I < ValidModifierImages.Length; I++)
            {
                if (Statement.Modifiers.ContainsFlag(ValidModifierImages[I]))
                {
                    ValidModifierAddition = I;
                    break;
                }
            }
            switch (Statement.StatementType)
            {
                case StatementType.Variable:
                    // Variables use the modifier offset from Variable, so the four values after it
                    // must be the Protected, Private, Final and Package variable images.
                    return Images[(int)ImageNames.Variable + ValidModifierAddition];
                case StatementType.Type:
                    ObjectDeclarationType DeclType = ((TypeDeclarationStatement)Statement).DeclarationType;
                    ImageNames Name;
                    switch (DeclType)
                    {
                        case ObjectDeclarationType.Class:
                            Name = ImageNames.Class;
                            break;
                        case ObjectDeclarationType.Enum:
                            Name = ImageNames.Enum;
                            break;
                        case ObjectDeclarationType.Interface:
                            Name = ImageNames.Interface;
                            break;
                        case ObjectDeclarationType.Struct:
                            Name = ImageNames.Struct;
                            break;
                        case ObjectDeclarationType.Union:
                            Name = ImageNames.Union;
                            break;
                        default:
                            // Any new ObjectDeclarationType needs a case here and a matching image
                            // set, or lookups for it throw.
                            throw new NotSupportedException("Invalid type declaration '" + DeclType + "'.");
                    }
                    return Images[(int)Name + ValidModifierAddition];
                case StatementType.Method:
                    if (Statement.Modifiers.ContainsFlag(Modifier.Override) || Statement.Modifiers.ContainsFlag(Modifier.Abstract))
                    {
                        return Images[(int)ImageNames.Method + ValidModifierAddition];
                    }
                    return Images[(int)ImageNames.Method + ValidModifierAddition];
                case StatementType.Import:
                    // SourceImport and DefinitionImport load only one image each, so no modifier
                    // offset is added.
                    if (((ImportStatement)Statement).ImportType != ImportType.Selective)
                    {
                        return Images[(int)ImageNames.SourceImport];
                    }
                    return Images[(int)ImageNames.DefinitionImport];
            }
            return null;
        }

        private static Dictionary<int, ImageSource> GenerateImages()
        {
            // Every image loads when the class is first touched; a missing or non-Bitmap resource
            // throws from the type initializer, so every later call to ImageManager fails too.
            ResourceManager Resources = new ResourceManager("Calvenex.VSDP.EditorExtensions.EditorResources", typeof(ImageManager).Assembly);
            Dictionary<int, ImageSource> Images = new Dictionary<int, ImageSource>();
            Array Values = Enum.GetValues(typeof(ImageNames));
            foreach (object Value in Values)
            {
                string Name = Value.ToString();
                // Keyword and Import entries load once under their bare name; every other entry
                // loads five images, keyed at its enum value plus 0 to 4 in ValidModifierImages
                // order, so the enum must leave four unused values after each such entry or the
                // keys collide in Images.Add.
                if (!Name.Contains("Keyword") && !Name.Contains("Import"))//Keywords and imports don't have modifier variations
                {
                    for (int I = 0; I < ValidModifierImages.Length; I++)
                    {
                        LoadImage(ValidModifierImages[I] + Name, (int)Value + I, Resources, Images);
                    }
                }
                else
                {
                    LoadImage(Name, (int)Value, Resources, Images);
                }
            }
            return Images;
        }

        private static void LoadImage(string ImageName, int ImageValue, ResourceManager Resources, Dictionary<int, ImageSource> Images)
        {
            object ResObject = Resources.GetObject(ImageName);
            Bitmap Bitmap = ResObject as Bitmap;
            if (Bitmap == null)
            {
                throw new ArgumentException("Did not find image for '" + ImageName + "' for completion source, or else it was not a Bitmap.");
            }
            // Magenta pixels in the resource bitmaps are turned transparent before conversion.
            Bitmap.MakeTransparent(System.Drawing.Color.Magenta);
            // GetHbitmap creates a GDI handle that is never freed here; it runs once per image
            // because the results are cached in Images.
            ImageSource Source = Imaging.CreateBitmapSourceFromHBitmap(Bitmap.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            Images.Add(ImageValue, Source);
        }
    }
}
namespace Calvenex.VSDP.EditorExtensions
{
    public class SignatureHelpFilter : VSDPCommandTarget
    {
        private readonly ITextView TextView;
        private ISignatureHelpSession Session;
        private readonly ISignatureHelpBroker Broker;

        private SignatureHelpFilter(IWpfTextView TextView, ISignatureHelpBroker Broker)
        {
            this.TextView = TextView;
            this.Broker = Broker;
            // A session is triggered and then dismissed at once, before any handlers are attached,
            // so the filter starts with no open session.
            Broker.TriggerSignatureHelp(TextView);
            Broker.DismissAllSessions(TextView);
            TextView.Caret.PositionChanged += Caret_PositionChanged;
            TextView.LayoutChanged += TextView_LayoutChanged;
        }

        private void TriggerIfNeeded()
        {
            // The caret at the very start or end of the buffer never triggers or dismisses help.
            if (TextView.Caret.Position.BufferPosition != TextView.TextSnapshot.Length && TextView.Caret.Position.BufferPosition != 0)
            {
                // Walks back from the character before the caret; the nearest parenthesis decides
                // the outcome. The loop stops before position 0, so a parenthesis at the first
                // character is never seen.
                for (SnapshotPoint Position = TextView.Caret.Position.BufferPosition - 1; Position.Position > 0; Position -= 1)
                {
                    char Char = Position.GetChar();
                    // A closing parenthesis nearer than any opening one means the caret is past
                    // the call, so an open session is closed.
                    if (Char == ')')
                    {
                        if (Session != null)
                        {
                            if (!Session.IsDismissed)
                            {
                                Session.Dismiss();
                                Session = null;
                            }
                        }
                        break;
                    }

                    if (Char == '(')
                    {
                        // A new session is started only when none is live, so moving the caret
                        // inside one call keeps the same session.
                        if (Session == null || Session.IsDismissed)
                        {
                            Session = Broker.TriggerSignatureHelp(TextView);
                        }
                        break;
                    }
                }
            }
        }

        private void TextView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            TriggerIfNeeded();
        }

        private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            TriggerIfNeeded();
        }

        protected override FilterTarget AllowedTargets
        {
            get
            {
                return FilterTarget.FileTextView;
            }
        }

        protected override int HandleCommand(VSDPCommand Command, uint CommandOptions, IntPtr InputPtr, IntPtr Output)
        {
            // AcceptedCommands returns no commands, which is expected to keep this from ever being
            // called.
            throw new NotSupportedException();
        }

        protected override VSDPCommand[] AcceptedCommands()
        {
            return new VSDPCommand[0];
        }
    }

    public class Signature : ISignature
    {
        public event EventHandler<CurrentParameterChangedEventArgs> CurrentParameterChanged;

        public ITrackingSpan ApplicableToSpan
        {
            get
            {
                return _Span;
            }
            set
            {
                _Span = value;
            }
        }

        public string Content
        {
            get
            {
                return _Content;
            }
        }

        public IParameter CurrentParameter
        {
            get
            {
                return _CurrentParameter;
            }
            set
            {
                // The event fires only on a real change, so repeated updates to the same parameter
                // stay quiet.
                if (_CurrentParameter != value)
                {
                    IParameter Previous = _CurrentParameter;
                    _CurrentParameter = value;
                    if (CurrentParameterChanged != null)
                    {
                        CurrentParameterChanged(this, new CurrentParameterChangedEventArgs(Previous, _CurrentParameter));
                    }
                }
            }
        }

        public string Documentation
        {
            get
            {
                return _Documentation;
            }
        }

        public ReadOnlyCollection<IParameter> Parameters
        {
            get
            {
                return _Parameters;
            }

            set
            {
                _Parameters = value;
            }
        }

        public string PrettyPrintedContent
        {
            get
            {
                return _PrintedContent;
            }
        }

        private readonly ITextBuffer Buffer;
        private IParameter _CurrentParameter;
        private string _Content, _Documentation;
        private ITrackingSpan _Span;
        private ReadOnlyCollection<IParameter> _Parameters;
        private readonly string _PrintedContent;
        private readonly Module Module;
        private readonly ITextView View;

        public Signature(ITextBuffer Buffer, string Content, string Documentation, ReadOnlyCollection<IParameter> Parameters, ITextView View)
        {
            this.Buffer = Buffer;
            _Content = Content;
            _Documentation = Documentation;
            _Parameters = Parameters;
            // The scope is fetched with ParseStyle.Full for the buffer's file path when the
            // signature is built.
            Module = FileScopeManager.GetScope(Buffer.GetFilePath(), ParseStyle.Full);
            this.View = View;

            // Parameter tracking follows both edits and caret moves, each read at the caret's
            // current position.
            Buffer.Changed += OnBufferChanged;
            View.Caret.PositionChanged += Caret_PositionChanged;
        }

        private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            UpdateCurrentParam(View.Caret.Position.BufferPosition);
        }

        /// <summary>
        /// Stops following edits and caret moves, once the session showing the signature is
        /// dismissed.
        /// </summary>
        public void Detach()
        {
            Buffer.Changed -= OnBufferChanged;
            View.Caret.PositionChanged -= Caret_PositionChanged;
        }

        public void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            UpdateCurrentParam(View.Caret.Position.BufferPosition);
        }

        public void UpdateCurrentParam(SnapshotPoint Point)
        {
            // Without parameters there is nothing to highlight, and indexing Parameters below
            // would fail.
            if (_Parameters == null || _Parameters.Count == 0)
            {
                CurrentParameter = null;
                return;
            }

            //Finds the current parameter
            string Text = ApplicableToSpan.GetText(Buffer.CurrentSnapshot);
            int Position = Point.Position;
            int ActualParamNumber = 0;
            // Caret offset within the applicable span; for example a span starting at 100 with the
            // caret at 107 counts only commas in the first 7 characters.
            int TextPosition = Position - ApplicableToSpan.GetStartPoint(Buffer.CurrentSnapshot).Position;
            for (int I = 0; I < Text.Length; I++)
            {
                if (I >= TextPosition)//Hit the end before a ','
                {
                    break;
                }
                char Char = Text[I];
                if (Char == ',')
                {
                    ActualParamNumber++;//Multiple parameters
                }
                // Skipping from an opening brace to its match keeps commas inside nested calls or
                // constructor defaults from being counted, for example f(a, g(b, c), d) counts 2
                // commas, not 3. Index 0 is excluded, which keeps the call's own opening brace
                // from skipping the whole argument list.
                if (ParseHelper.IsBraceExcludingAttribute(Char) && ParseHelper.IsClosingBrace(Char) == false && I != 0)//Making it skip any parameters that have constructors as defaults
                {
                    int Match = ParseHelper.GetMatchingBrace(Text, I);
                    if (Match != -1)
                    {
                        I = Match;
                    }
                }
            }
            // Clamped so extra commas past the last parameter keep the last one selected instead
            // of indexing past the end.
            CurrentParameter = Parameters[Math.Min(_Parameters.Count - 1, ActualParamNumber)];
        }
    }
    public class QuickCommand
    {
        public readonly QuickCommandExecutedCallback Callback;
        public readonly GenerateAutoCompleteCallback AutoCompleteGenerator;
        public readonly string CommandName;
        public readonly string Description;

        public QuickCommand(QuickCommandExecutedCallback Callback, GenerateAutoCompleteCallback AutoCompleteGenerator, string CommandName, string Description)
        {
            this.Callback = Callback;
            this.CommandName = CommandName;
            this.AutoCompleteGenerator = AutoCompleteGenerator;
            this.Description = Description;
        }
    }
}
namespace Calvenex.VSDP.EditorExtensions
{
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("VSDP")]
    [TagType(typeof(HighlighterTag))]
    public sealed class HighlighterTaggerProvider : IViewTaggerProvider
    {
        [Import]
        internal ITextSearchService TextSearchService { get; set; }

        [Import]
        internal ITextStructureNavigatorSelectorService TextStructureNavigatorSelector { get; set; }

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            // Only the view's own top buffer gets a tagger; projected or secondary buffers get
            // none.
            if (textView.TextBuffer != buffer)
            {
                return null;
            }
            ITextStructureNavigator navigator = TextStructureNavigatorSelector.GetTextStructureNavigator(buffer);
            // One HighlighterTagger per view is stored in its property bag, so later requests
            // for the same view reuse it.
            return textView.Properties.GetOrCreateSingletonProperty(() => new HighlighterTagger(textView, buffer, TextSearchService, navigator)) as ITagger<T>;
        }
    }

    [Export(typeof(IViewTaggerProvider))]
    [ContentType("VSDP")]
    [TagType(typeof(TextMarkerTag))]
    public class BraceMatcherProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            if (textView == null || textView.TextBuffer != buffer)//just to be safe
            {
                return null;
            }

            return textView.Properties.GetOrCreateSingletonProperty(() => new BraceMatcherTagger(textView, buffer)) as ITagger<T>;//just want a BraceMatcherTagger for every editor
        }
    }
}
