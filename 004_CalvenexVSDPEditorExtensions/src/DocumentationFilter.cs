using System;
using System.Linq;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Shell.Interop;
using Calvenex.VSDP.Parser;
using VSDP.Common;

namespace Calvenex.VSDP.EditorExtensions
{
	using VSConstants = Microsoft.VisualStudio.VSConstants;
	using ServiceProvider = Microsoft.VisualStudio.Shell.SVsServiceProvider;

	public class DocumentationFilter : VSDPCommandTarget
	{
		ITextView View;
		Module ActiveFile;
		/// <summary>
		/// Read as a bool in HandleCommand; when false, keystrokes still reach the next target but
		/// nothing is inserted.
		/// </summary>
		private static readonly VSDPOptions.OptionWrapper<bool> AutoInsertDoc = VSDPOptions.CreateWrapper("AutoInsertDocumentation", true);
		/// <summary>
		/// Section names in output order; "Summary" and "Description" only produce the leading
		/// blank line, while "Params", "Returns" and any other name become headings spelled as
		/// written.
		/// </summary>
		private static readonly VSDPOptions.OptionWrapper<string[]> DocumentationInserted = VSDPOptions.CreateWrapper("DocumentationInserted", new string[] { "Summary", "Params" });

		Parser Parser;

		/// <summary>
		/// The file's fully parsed module and the buffer's parser are resolved once here and reused
		/// for every keystroke.
		/// </summary>
		private DocumentationFilter(IWpfTextView View)
		{
			this.View = View;
			this.ActiveFile = FileScopeManager.GetScope(View.TextBuffer.GetFilePath(), ParseStyle.Full);
			this.Parser = ParseManager.GetParser(View.TextBuffer);
		}

		private bool IsDocComment(string TrimmedText)
		{
			return TrimmedText == "///" || TrimmedText == "/++" || TrimmedText == "/**";
		}

		/// <summary>
		/// Collects characters backward from Point until a line break or the buffer start,
		/// prepending each one, so the result is the line's text from its start through Point
		/// inclusive; for a caret after "\t///", passing the caret minus one yields "\t///".
		/// </summary>
		private string GetLine(SnapshotPoint Point)
		{
			StringBuilder Builder = new StringBuilder(10);

			while (true)
			{
				char Char = Point.GetChar();

				if (Char == '\n'|| Char == '\r')
					break;

				Builder.Insert(0, Char);

				if (Point == 0)
					break;

				Point -= 1;
			}

			return Builder.ToString();
		}

		protected override int HandleCommand(VSDPCommand Command, uint CommandOptions, IntPtr Input, IntPtr Output)
		{
			var OriginalPos = View.Caret.Position.Point.GetPoint(x => !x.ContentType.IsOfType("projection"), global::Microsoft.VisualStudio.Text.PositionAffinity.Predecessor);
			Guid Group = Command.CommandContainer;
			// The command runs before anything else, so the typed character or the new line is
			// already in the buffer when the caret is read again below.
			var Result = Next.Exec(ref Group, Command.CommandID, CommandOptions, Input, Output);

			var NewPos = View.Caret.Position.Point.GetPoint(x => !x.ContentType.IsOfType("projection"), global::Microsoft.VisualStudio.Text.PositionAffinity.Predecessor);

			if (!AutoInsertDoc)
				return Result;

			if (NewPos == null)
				return Result;

			string BeforeLine = GetLine(NewPos.Value - 1);
			SnapshotPoint InsertPoint = NewPos.Value;
			string Line = BeforeLine.Trim();

			if (Command.AsStd2k() == VSConstants.VSStd2KCmdID.RETURN)
			{
				// OriginalPos is the caret before the command ran, so this is the line on which
				// Enter was pressed; its leading tabs and spaces are reused.
				var Count = CodeOrganizer.GetLineIndentCount(OriginalPos.Value.GetContainingLine());
				Line = OriginalPos.Value.GetContainingLine().GetText().Trim();

				string Indent = new string('\t', Count.Tabs) + new string(' ', Count.Spaces);
				string DocChoice = Line.StartsWith("///") ? "///" : Line.StartsWith("/+") || Line.StartsWith("+") ? "+" : Line.StartsWith("/*") || Line.StartsWith("*") ? "*" : null;

				if (!string.IsNullOrWhiteSpace(DocChoice))
				{
					var NewEdit = View.TextBuffer.CreateEdit();

					// Extent excludes the line break, so its start is the first character of the
					// new line.
					var ContainingLine = NewPos.Value.GetContainingLine().Extent.Span;
					// Replaces the new line up to the caret, including any auto-indent the editor
					// added, with indent, prefix and one space; text moved down after the caret stays.
					NewEdit.Replace(new Span(ContainingLine.Start, NewPos.Value.Position - ContainingLine.Start), Indent + DocChoice + ' ');
					NewEdit.Apply();
				}

				return VSConstants.S_OK;
			}

			if (Command.AsStd2k() == VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				// Line is trimmed, so typing a space after "///" would still read as "///".
				// Requiring a non-whitespace typed character means only the keystroke that
				// completes the opener triggers insertion. The typed character arrives in Input as
				// a native variant holding a 16-bit value.
				if (!IsDocComment(Line) || char.IsWhiteSpace((char)(ushort)Marshal.GetObjectForNativeVariant(Input)))
					return Result;

				// Waits on the parser so that the statement lookup below reads ActiveFile after
				// the parser's pass.
				Parser.WaitForReparse();

				var Statement = GetNextStatement(NewPos.Value);

				// Nothing is inserted when no declaration follows or when it already has
				// documentation, so the typed opener stays as it is.
				if (Statement == null || Statement.HasDocumentation)
					return Result;

				if (Statement.Modifiers.ContainsFlag(Modifier.Override))
				{
					// Overrides are matched against the bases of the type itself when the
					// statement is a type, and otherwise against the bases of the type that owns
					// it.
					var OwningType = Statement.StatementType == StatementType.Type ? (TypeDeclarationStatement)Statement : Statement.Scope.GetTypeOwning();
					var OrigName = Statement.GetName();

					foreach (var Base in OwningType.GetAllBases())
					{
						var BaseScope = Base.Scope;
						// A base member matches on name and statement kind only, so overloads with
						// other parameters also match; the first documented one, in GetAllBases
						// order, wins.
						Func<IStatement, bool> Predicate = c => c.GetName() == OrigName && c.StatementType == Statement.StatementType;

						var BaseDefs = BaseScope.GetStatements(Predicate, true).ToList();

						if (BaseDefs.Any())
						{
							foreach (var BaseDef in BaseDefs)
							{
								if (BaseDef.HasDocumentation)
								{
									InsertBaseDocumentation(BaseDef, InsertPoint);
									return VSConstants.S_OK;
								}
							}
						}
					}
				}

				// Reached when the statement is not an override or when no base supplies
				// documentation.
				InsertSkeletonDocumentation(Statement, NewPos.Value);
				return VSConstants.S_OK;
			}

			// Should never happen, okay so...
			Command.AsStd2k();
			throw new NotSupportedException();
		}

		protected override FilterTarget AllowedTargets
		{
			get { return FilterTarget.FileTextView; }
		}

		/// <summary>
		/// Builds the text from DocumentationInserted with "\r\n" line ends and no indent. With the
		/// default { "Summary", "Params" }, a method f(int a) and no field documentation found, the
		/// result is "/// \r\n/// Params:\r\n/// \ta = \r\n".
		/// </summary>
		private string GetSkeletonDocumentaton(IStatement Statement)
		{
			StringBuilder Builder = new StringBuilder(64);
			var VariousDocKinds = DocumentationInserted.Value;

			bool UseDocGen = false;

			// One blank summary line is emitted at the top if any entry names summary or
			// description, ignoring case, wherever it appears in the list.
			for (int i = 0; i < VariousDocKinds.Length; i++)
			{
				if (VariousDocKinds[i].ToLower() == "summary" || VariousDocKinds[i].ToLower() == "description")
				{
					Builder.Append("/// \r\n");
					UseDocGen = true;
					break;
				}
			}

			for(int i = 0; i < VariousDocKinds.Length; i++)
			{
				if (string.IsNullOrWhiteSpace(VariousDocKinds[i]))
					continue;

				switch (VariousDocKinds[i].ToLower())
				{
					case "summary":
					case "description":
						continue;

					case "params":
					{
						// First, we need to know if we should document templates...
						bool ExpectsTemplates = false;
						bool ExpectsArguments = false;

						var Templated = Statement as ITemplated;

						if (Templated != null && Templated.IsTemplate)
							ExpectsTemplates = true;

						// We also need to know if this is a function, and if it has any arguments.
						var Function = Statement as MethodDeclarationStatement;

						// Template parameters are listed first, then function parameters; when
						// there are neither, the section heading is left out.
						if (Function != null && Function.GetParameters().Count > 0)
							ExpectsArguments = true;

						// Now, we can either document templates, arguments, or both!
						if (ExpectsTemplates || ExpectsArguments)
						{
							Builder.Append("/// ");
							Builder.Append(VariousDocKinds[i]);
							Builder.Append(":\r\n");

							if (ExpectsTemplates)
							{
								foreach (Parameter Temp in Templated.TemplateParameters.Parameters)
									AppendParam(Builder, Temp);
							}

							if (ExpectsArguments)
							{
								foreach (Parameter Param in Function.GetParameters())
									AppendParam(Builder, Param);
							}
						}

						break;
					}

					case "returns":
					{
						// If this is not a function or it returns void, don't insert a returns section!
						var Function = Statement as MethodDeclarationStatement;

						// A non-method, a method returning "void" and a method named "this" get no
						// returns section.
						if (Function == null || Function.ReturnType == "void" || Function.Name == "this")
							continue;

						Builder.Append("/// ");
						Builder.Append(VariousDocKinds[i]);
						Builder.Append(":\r\n///\t");
						break;
					}

						// Any other sections.
					default:
					{
						Builder.Append("/// ");
						Builder.Append(VariousDocKinds[i]);
						Builder.Append(":\r\n///\t");
						break;
					}
				}
			}
			return Builder.ToString();
		}

		/// <summary>
		/// Indents every line after the first to match the line at Point, because the first line
		/// lands after that line's existing indent. A trailing "///" is then dropped, and
		/// TrimAppropriate removes the surrounding blank space.
		/// </summary>
		public static string FixDocumentation(string DocText, SnapshotPoint Point)
		{
			var LineCount = CodeOrganizer.GetLineIndentCount(Point.GetContainingLine());
			string Indent = new string('\t', LineCount.Tabs) + new string(' ', LineCount.Spaces);

			DocText = DocText.Replace("\n", "\n" + Indent);

			if (DocText.EndsWith("///"))
				DocText = DocText.Substring(0, DocText.Length - 3);

			DocText = TrimAppropriate(DocText);
			return DocText;
		}

		private void InsertDocumentation(string DocText, SnapshotPoint Point)
		{
			DocText = FixDocumentation(DocText, Point);
			ReplaceDocAt(Point, DocText);
		}

		private void InsertSkeletonDocumentation(IStatement Statement, SnapshotPoint Point)
		{
			string DocText = GetSkeletonDocumentaton(Statement);
			InsertDocumentation(DocText, Point);
		}

		/// <summary>
		/// Trims leading whitespace, then cuts at the first line break after the last
		/// non-whitespace character and removes trailing CR/LF. Spaces or tabs on that last line
		/// stay, so "/// \ta = \r\n\t" becomes "/// \ta = ". Input that is all whitespace returns
		/// empty.
		/// </summary>
		private static string TrimAppropriate(string Text)
		{
			Text = Text.TrimStart();
			int SecondStart = Text.Length - 1;

			for (int i = Text.Length - 1; i >= 0; i--)
			{
				if (Text[i] == '\n')
					SecondStart = i;

				if (!char.IsWhiteSpace(Text[i]))
					return Text.Substring(0, SecondStart + 1).TrimEnd('\r', '\n');
			}

			return Text;
		}

		/// <summary>
		/// Writes one "/// \t&lt;name&gt; = " line; a blank name falls back to the type. When
		/// AssumeFieldDocumentation is on (default true) and the name resolves in the owning type's
		/// scope to a documented variable or property, that documentation's root value is appended,
		/// with its later lines indented by two tabs.
		/// </summary>
		private void AppendParam(StringBuilder Builder, Parameter Param)
		{
			Builder.Append("/// ");
			Builder.Append('\t');

			if (string.IsNullOrWhiteSpace(Param.Name))
				Builder.Append(Param.Type);
			else
				Builder.Append(Param.Name);

			Builder.Append(" = ");

			// See what the class says about this, if we can find it.
			if (VSDPOptions.GetOption<bool>("AssumeFieldDocumentation", true))
			{
				var Owner = Param.Scope.GetTypeOwning();

				if (Owner != null && Param.Name != null)
				{
					var Statement = Evaluator.EvaluateReference(Param.Name.Identifier, null, Owner.Scope) as IStatement;

					if (Statement != null)
					{
						if (Statement.HasDocumentation && (Statement.StatementType == StatementType.Variable || (Statement.StatementType == StatementType.Method && Statement.Modifiers.ContainsFlag(Modifier.Property))))
						{
							var Documentation = Statement.Documentation.Root.Value.Replace("\n", "\n\t\t");
							Builder.Append(Documentation);
						}
					}
				}
			}

			Builder.Append("\r\n");
		}

		private void ReplaceDocAt(SnapshotPoint Point, string Text)
		{
			var Buffer = View.TextBuffer;
			var Edit = Buffer.CreateEdit();

			// -3 to get rid of our slashes so it doesn't duplicate
			Edit.Replace(Point.Position - 3, 3, Text);
			Edit.Apply();
		}

		/// <summary>
		/// Splits the base's full documentation text on '\n', dropping empty pieces, then trims
		/// each line and prefixes it with "/// ", so the "///" style is used whatever opener was
		/// typed; continuation lines then get the current line's indent.
		/// </summary>
		private void InsertBaseDocumentation(IStatement Base, SnapshotPoint Point)
		{
			var DocumentationText = Base.Documentation.FullText;
			var Lines = DocumentationText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < Lines.Length; i++)
				Lines[i] = "/// " + Lines[i].Trim();

			DocumentationText = string.Join("\n", Lines);

			var Count = CodeOrganizer.GetLineIndentCount(Point.GetContainingLine());
			string Indent = new string('\t', Count.Tabs) + new string(' ', Count.Spaces);

			DocumentationText = DocumentationText.Replace("\n", "\n" + Indent).Trim();
			ReplaceDocAt(Point, DocumentationText);
		}

		/// <summary>
		/// Finds the nearest token before Point and returns the statement covering the position
		/// just before that token's start. Setting Tokens.Position moves the module's token cursor,
		/// which Current() then reads.
		/// </summary>
		private IStatement GetPreviousStatement(SnapshotPoint Point)
		{
			var Tokens = ActiveFile.Tokens;
			var Target = Tokens.CalculateClosestTokenIndex(Point.Position, EstimateType.Previous);
			Tokens.Position = Target;

			return ActiveFile.GetStatementAtPoint(Tokens.Current().Location.Start - 1);
		}

		/// <summary>
		/// Uses the end of the first token after Point, which is the start of the following
		/// declaration after the opener.
		/// </summary>
		private IStatement GetNextStatement(SnapshotPoint Point)
		{
			var Tokens = ActiveFile.Tokens;
			var Target = Tokens.CalculateClosestTokenIndex(Point.Position, EstimateType.Next);
			Tokens.Position = Target;

			return ActiveFile.GetStatementAtPoint(Tokens.Current().Location.End);
		}

		/// <summary>
		/// These are the two commands that HandleCommand has branches for.
		/// </summary>
		protected override VSDPCommand[] AcceptedCommands()
		{
			return new VSDPCommand[]
			{
				VSConstants.VSStd2KCmdID.TYPECHAR,
				VSConstants.VSStd2KCmdID.RETURN
			};
		}
	}
}
