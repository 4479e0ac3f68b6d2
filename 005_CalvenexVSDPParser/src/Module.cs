/*
 * Represents one parsed source file as the outermost scope, keyed by its absolute path. After
 * binary deserialization it rereads the file, rescans its tokens into the restored stream and
 * regenerates the symbol tables of itself and every nested scope; its error list is not serialized
 * and starts empty each time. As a symbol its name is the last dotted part of its module name, and
 * its parent is the package named by the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using PackageUtils;
using Microsoft.VisualStudio.Shell;

namespace Calvenex.VSDP.Parser
{
	[Serializable]
	public class Module : Scope, ISymbol
	{
		private string _FilePath;
		[NonSerialized]
		private List<Error> _Errors = new List<Error>();

		private Module() { }

		/// <summary>
		/// The scope statement is an empty statement over a zero-length segment at the start of the
		/// same token stream; a null path throws before the path is made absolute.
		/// </summary>
		public Module(string FilePath, TokenStreamSegment Tokens) : base(new EmptyStatement(null, new TokenStreamSegment(Tokens.Stream, 0, 0)), null, Tokens, false)
		{
			if (FilePath == null)
			{
				throw new ArgumentNullException("FilePath");
			}

			_FilePath = Path.GetFullPath(FilePath);
		}

		public string FilePath
		{
			get
			{
				return _FilePath;
			}
		}

		public List<Error> Errors
		{
			get
			{
				return _Errors;
			}
		}

		private void OnDeserializedStatement(string Text, IStatement Statement)
		{
			MethodDeclarationStatement MethodDeclarationStatement = Statement as MethodDeclarationStatement;

			if (MethodDeclarationStatement != null)
			{
				foreach (Parameter Parameter in MethodDeclarationStatement.GetParametersInternal())
				{
					OnDeserializedStatement(Text, Parameter);
				}
			}

			ITemplated AsTemplate = Statement as ITemplated;

			if (AsTemplate != null && AsTemplate.IsTemplate && AsTemplate.TemplateParameters != null)
			{
				foreach (Parameter Parameter in AsTemplate.TemplateParameters.Parameters)
				{
					OnDeserializedStatement(Text, Parameter);
				}
			}
		}

		[OnDeserialized]
		private void OnDeserialize(StreamingContext Context)
		{
			// The field was skipped by serialization and its initializer does not run on
			// deserialization, so without this it would be null.
			_Errors = new List<Error>();
			
			string Text = File.ReadAllText(FilePath);
			//Set the text of the buffer the deserialized spans share, before the tokens are rescanned
			if (Tokens.Count != 0)
				Tokens.Span.SetStringBufferText(Text);
			((TokenStream)Tokens.Stream).SetUnderlyingArray(Scanner.Scan(Text, this.FilePath));

			// With an empty file the method stops here and no symbol table is generated.
			if (Tokens.Stream.Count == 0)
			{
				return;
			}

			foreach (IScope Scope in GetScopes(c => true, ChildSearchStyle.All))
			{
				if (Scope.ScopeStatement != null)
				{
					OnDeserializedStatement(Text, Scope.ScopeStatement);
				}
				
				foreach (IStatement Statement in Scope.GetStatements())
				{
					OnDeserializedStatement(Text, Statement);
				}
			}

			foreach (IStatement Statement in GetStatements())
			{
				OnDeserializedStatement(Text, Statement);
			}
			
			GenerateSymbolTable();
			
			foreach (IScope Child in GetScopes(c => true, ChildSearchStyle.All))
			{
				((Scope)Child).GenerateSymbolTable();
			}
		}

		/// <summary>
		/// Keeps only the text after the last dot, so a module named a.b.c answers c; a name with
		/// no dot is returned whole.
		/// </summary>
		string ISymbol.GetName()
		{
			string Result = this.GetName();
			int Index = Result.LastIndexOf('.');
			if (Index != -1)
			{
				Result = Result.Substring(Index + 1);
			}
			return Result;
		}

		public Module[] GetImportedModules(bool IncludeSelective = false)
		{
			return ImportManager.GetImports(this, IncludeSelective);
		}

		public IEnumerable<TypeDeclarationStatement> GetAllTypes()
		{
			foreach (TypeDeclarationStatement Type in GetStatements(c => c.StatementType == StatementType.Type, true))
			{
				yield return Type;
			}
		}

		public override string ToString()
		{
			return this.GetName();
		}

		/// <summary>
		/// With no dot in the name the package is the root.
		/// </summary>
		ISymbolContainer ISymbol.Parent
		{
			get {
				string ModuleName = this.GetName();
				int index = ModuleName.LastIndexOf('.');
				ModuleName = index != -1 ? ModuleName.Substring(0, index) : "";
				return PackageManager.GetPackage(ModuleName);
			}
		}
	}
}
