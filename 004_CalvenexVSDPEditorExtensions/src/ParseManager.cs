using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Text;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
	/// <summary>
	/// Keeps one parser per text buffer so every feature on a buffer shares the same parse; a
	/// buffer no longer in use goes with its parser.
	/// </summary>
	public static class ParseManager
	{
		static ConditionalWeakTable<ITextBuffer, Parser> Parsers = new ConditionalWeakTable<ITextBuffer, Parser>();
		public static Parser GetParser(ITextBuffer Buffer)
		{
      if (Buffer == null) throw new ArgumentNullException("Buffer");
			Parser Out;
			if (!Parsers.TryGetValue(Buffer, out Out))
			{
				Out = CreateParser(Buffer);
        // A failed creation is not cached, so a later call for the same buffer tries again.
        if (Out == null) return null;
				Parsers.Add(Buffer, Out);
			}
			return Out;
		}

		/// <summary>
		/// Returns null for buffers with no backing document, or when the parser constructor
		/// throws.
		/// </summary>
		private static Parser CreateParser(ITextBuffer Buffer)
		{
      
			try
			{
				if (!Buffer.Properties.ContainsProperty(typeof(ITextDocument)))
          return null;
				return new Parser(Buffer);
			}
			catch
			{
				return null;
			}
		}
	}
}
