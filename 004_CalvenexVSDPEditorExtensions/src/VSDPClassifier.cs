using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Calvenex.VSDP.Parser;
using ParserTokenType = Calvenex.VSDP.Parser.TokenType;

namespace Calvenex.VSDP.EditorExtensions
{
	/// <summary>
	/// Classifies a VSDP buffer from the tokens of its shared parse: comments, strings, numbers,
	/// keywords and modifiers, attributes, basic types as primitives, and identifiers by what they
	/// name (classes, structs and unions, interfaces, enums, aliases), unresolved ones as unknown
	/// symbols and any other (variables, methods, modules) as unknown. Names are resolved in the
	/// full parse (method bodies too), asked for again after each reparse of the buffer's parser,
	/// and a reparse raises ClassificationChanged for the whole buffer.
	/// </summary>
	public class VSDPClassifier : IClassifier
	{
		public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;
		private readonly ITextBuffer Buffer;
		private readonly IClassificationTypeRegistryService Registry;
		private readonly Parser Parser;

		public VSDPClassifier(ITextBuffer Buffer, IClassificationTypeRegistryService Registry)
		{
			this.Buffer = Buffer;
			this.Registry = Registry;
			this.Parser = ParseManager.GetParser(Buffer);
			if (Parser != null)
			{
				FileScopeManager.GetScope(Buffer.GetFilePath(), ParseStyle.Full);
				Parser.ScopeReparsed += Parser_ScopeReparsed;
			}
		}

		private void Parser_ScopeReparsed(IScope Scope)
		{
			FileScopeManager.GetScope(Buffer.GetFilePath(), ParseStyle.Full);
			var Snapshot = Buffer.CurrentSnapshot;
			if (ClassificationChanged != null)
				ClassificationChanged(this, new ClassificationChangedEventArgs(new SnapshotSpan(Snapshot, 0, Snapshot.Length)));
		}

		public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
		{
			var Spans = new List<ClassificationSpan>();
			if (Parser == null)
				return Spans;
			var Module = Parser.Module;
			// The reparse thread holds the module while it replaces the tokens and statements.
			lock (Module)
			{
				foreach (var Token in Module.Tokens)
				{
					if (Token.Location.Length == 0 || Token.Location.End > span.Snapshot.Length || !Token.Location.Intersects(span))
						continue;
					var Name = GetClassification(Module, Token);
					if (Name != null)
						Spans.Add(new ClassificationSpan(Token.Location.ToSnapshot(span.Snapshot), Registry.GetClassificationType(Name)));
				}
			}
			return Spans;
		}

		private static string GetClassification(Module Module, Token Token)
		{
			switch (Token.TokenType)
			{
				case ParserTokenType.Comment:
					return VSDPClassificationConstants.Comment;
				case ParserTokenType.StringLiteral:
				case ParserTokenType.CharacterLiteral:
					return VSDPClassificationConstants.String;
				case ParserTokenType.Number:
					return VSDPClassificationConstants.Number;
				case ParserTokenType.Keyword:
					return VSDPClassificationConstants.Keyword;
				case ParserTokenType.Modifier:
					// Attribute names are modifiers only right after '@', as in "@safe".
					return BasicIdentifiers.AttributesSetNoPrefix.Contains(Token.Value) ? VSDPClassificationConstants.Attribute : VSDPClassificationConstants.Keyword;
				case ParserTokenType.Identifier:
					if (BasicIdentifiers.BasicTypesSet.Contains(Token.Value))
						return VSDPClassificationConstants.Primitive;
					return GetIdentifierClassification(Module, Token);
				default:
					return null;
			}
		}

		/// <summary>
		/// Resolves the dotted name that ends at the identifier from the scope it stands in.
		/// </summary>
		private static string GetIdentifierClassification(Module Module, Token Token)
		{
			var Name = ParseHelper.GetQualifiedName(Module, Token.Location.Start, false);
			if (String.IsNullOrWhiteSpace(Name))
				return VSDPClassificationConstants.Unknown;
			var Symbol = Evaluator.EvaluateQualifiedName(Name, Module.GetScopeAtPoint(Token.Location.Start));
			if (Symbol == null || Symbol is UnknownSymbol)
				return VSDPClassificationConstants.UnknownSymbol;
			if (Symbol is AliasStatement)
				return VSDPClassificationConstants.Alias;
			var Type = Symbol as TypeDeclarationStatement;
			if (Type == null)
				return VSDPClassificationConstants.Unknown;
			switch (Type.DeclarationType)
			{
				case ObjectDeclarationType.Class:
					return VSDPClassificationConstants.Class;
				case ObjectDeclarationType.Struct:
				case ObjectDeclarationType.Union:
					return VSDPClassificationConstants.Struct;
				case ObjectDeclarationType.Interface:
					return VSDPClassificationConstants.Interface;
				case ObjectDeclarationType.Enum:
					return VSDPClassificationConstants.Enum;
				default:
					return VSDPClassificationConstants.Unknown;
			}
		}
	}
}
