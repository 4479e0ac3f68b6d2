using System;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
	[Serializable]
	public class ImportStatement : BasicStatement
	{
		public readonly Reference ModuleImported;
		private ImportType _ImportType;

		public ImportType ImportType
		{
			get
			{
				// An Implicit import marked static is reported as Explicit; the stored value stays
				// Implicit, so the setter and getter can differ.
				if(_ImportType == ImportType.Implicit && Modifiers.ContainsFlag(Modifier.Static))
					return ImportType.Explicit;
				return _ImportType;
			}
			internal set
			{
				_ImportType = value;
			}
		}

		private ImportStatement ()
		{
		}

		public ImportStatement(IScope Scope, ScopeSpan ModuleImported, TokenStreamSegment Tokens, ImportType ImportType)
			:base(Scope, Tokens)
		{
			_ImportType = ImportType;
			this.ModuleImported = new Reference(ModuleImported, ReferenceType.Reference);
		}

		public override StatementType StatementType
		{
			get { return StatementType.Import; }
		}

		public override string ToString()
		{
			// Yields e.g. "normal import " followed by the reference text.
			string Result = ImportType.ToString().ToLower() + " import " + ModuleImported;
			return Result;
		}
	}
}
