using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
	/// <summary>
	/// Keeps one parser per text buffer so every feature on a buffer shares the same parse.
	/// </summary>
	public static class ParseManager
	{
		static Dictionary<ITextBuffer, Parser> Parsers = new Dictionary<ITextBuffer, Parser>();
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
				var Parser = new Parser(Buffer);
				return Parser;
			}
			catch
			{
				return null;
			}
		}
	}
}
