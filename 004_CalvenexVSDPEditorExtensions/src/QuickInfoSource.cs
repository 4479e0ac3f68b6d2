/*
 * Supplies quick info for VSDP buffers. The word at the trigger point becomes a qualified name,
 * which is evaluated in the scope at that point. The resolved symbol's description is then added,
 * and the word's span is what the tooltip applies to. Any step that finds nothing returns early,
 * leaving no content and a null span, so no tooltip appears.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Calvenex.VSDP.Parser;
using VSDP.Common;

namespace Calvenex.VSDP.EditorExtensions
{
    /// <summary>
    /// Quick info for a VSDP buffer: the description of what the word under the mouse names.
    /// </summary>
    public class QuickInfoSource : IQuickInfoSource
    {
        /// <summary>
        /// Set from the VSDP Editor's Options, indicates whether or not quick info should be displayed
        /// </summary>
        private static readonly VSDPOptions.OptionWrapper<bool> UseQuickInfo = VSDPOptions.CreateWrapper("UseQuickInfo", true);

        private readonly QuickInfoSourceProvider Provider;
        private readonly ITextBuffer Buffer;

        public QuickInfoSource(QuickInfoSourceProvider Provider, ITextBuffer Buffer)
        {
            this.Provider = Provider;
            this.Buffer = Buffer;
        }

        public void AugmentQuickInfoSession(IQuickInfoSession session, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
        {
            // Set first because an out parameter must be assigned before every early return.
            applicableToSpan = null;
            if (!UseQuickInfo)
                return;
            var Point = session.GetTriggerPoint(Buffer.CurrentSnapshot);
            if (!Point.HasValue)
                return;
            var Word = Provider.Navigator.GetTextStructureNavigator(Buffer).GetExtentOfWord(Point.Value);
            if (!Word.IsSignificant)
                return;
            var Module = FileScopeManager.GetScope(Buffer.GetFilePath(), ParseStyle.Full);
            // The name is taken from the word's start, so hovering anywhere within a word gives
            // the same result.
            var Name = ParseHelper.GetQualifiedName(Module, Word.Span.Start, false);
            if (String.IsNullOrWhiteSpace(Name))
                return;
            var Symbol = Evaluator.EvaluateQualifiedName(Name, Module.GetScopeAtPoint(Word.Span.Start));
            if (Symbol == null || Symbol is UnknownSymbol)
                return;
            quickInfoContent.Add(DocumentationHelper.GetDescription(Symbol));
            // EdgeInclusive lets the span grow when text is typed at either end of the word.
            applicableToSpan = Buffer.CurrentSnapshot.CreateTrackingSpan(Word.Span, SpanTrackingMode.EdgeInclusive);
        }

        public void Dispose()
        {
        }
    }
}
