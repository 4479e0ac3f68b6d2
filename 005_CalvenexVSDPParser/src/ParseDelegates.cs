/*
 * Declares the callback signatures for scope and statement changes, method parameter handling,
 * file changes and parse errors.
 */
using System;
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
	/// <summary>
	/// IScope's StatementAdded and StatementRemoved events use this signature.
	/// </summary>
	public delegate void ScopeStatementHandledDelegate(IScope sender, IStatement Statement);
	public delegate void ScopeChildHandledDelegate(IScope sender, IScope Child);

	public delegate void MethodParameterHandledDelegate(MethodDeclarationStatement sender, Parameter param);

	public delegate void FileChangedEventArgs(string FilePath);

	public delegate void ParsingErrorDelegate(Module Module, ScopeSpan Span, string Description);
}
