/*
 * Reports a parse error in three ways: a debug trace, the subscribers of the static ParseError
 * event, and ErrorHandler.AddError, whose result is returned. The string overload passes a null
 * module to subscribers. The Module overload records the module's FilePath, or a null path when
 * the module is null.
 */
using System;

using PackageUtils;
using Microsoft.VisualStudio.Shell;

namespace Calvenex.VSDP.Parser
{
	public static class ParsingErrorNotifier
	{
		static ParsingErrorDelegate ParseErrorHandler = null;
		public static event ParsingErrorDelegate ParseError
		{
			// Subscribing without a lock: the combined delegate is swapped in only if the field
			// still holds the value read first, otherwise the loop retries with the newer value.
			add
			{
				ParsingErrorDelegate Prev;
				ParsingErrorDelegate Next = ParseErrorHandler;

				do
				{
					Prev = Next;
					ParsingErrorDelegate Updated = Prev + value;
					Next = System.Threading.Interlocked.CompareExchange<ParsingErrorDelegate>(ref ParseErrorHandler, Updated, Prev);
				} while (Next != Prev);
			}
			remove
			{
				ParsingErrorDelegate Prev;
				ParsingErrorDelegate Next = ParseErrorHandler;

				do
				{
					Prev = Next;
					ParsingErrorDelegate Updated = Prev - value;
					Next = System.Threading.Interlocked.CompareExchange<ParsingErrorDelegate>(ref ParseErrorHandler, Updated, Prev);
				} while (Next != Prev);
			}
		}

		public static bool NotifyError(string ModulePath, PackageUtils.ScopeSpan Span, string Description)
		{
			System.Diagnostics.Debug.WriteLine("Parsing error in '" + ModulePath + "'. Description: '" + Description + "'. Span: [" + Span.Start + "..." + Span.End + "].");
			// The handler field is checked before the call so that an empty subscriber list is
			// skipped.
			if (ParseErrorHandler != null)
				ParseErrorHandler(null, Span, Description);

			PackageUtils.Error Error = new Error(Span, ModulePath, Description, ErrorType.Parsing, TaskErrorCategory.Error);
			return ErrorHandler.AddError(Error);
		}

		public static bool NotifyError(Module Module, PackageUtils.ScopeSpan Span, string Description)
		{
			System.Diagnostics.Debug.WriteLine("Parsing error in '" + (Module == null ? "Unknown Module" : Module.GetName()) + "'. Description: '" + Description + "'. Span: [" + Span.Start + "..." + Span.End + "].");
			if (ParseErrorHandler != null)
				ParseErrorHandler(Module, Span, Description);

			PackageUtils.Error Error = new Error(Span, Module == null ? null : Module.FilePath, Description, ErrorType.Parsing, TaskErrorCategory.Error);
			return ErrorHandler.AddError(Error);
		}
	}
}
