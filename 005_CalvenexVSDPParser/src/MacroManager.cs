/*
 * Holds a per-instance table mapping macro names to replacement callbacks. The default table maps
 * each listed name to a callback that returns its argument unchanged, so the macro's argument
 * stands in for the macro. RunPostProcess returns the text it is given.
 */
using System.Collections.Generic;
using System.Linq;
namespace Calvenex.VSDP.Parser
{
    internal class MacroManager
    {
        /// <summary>
        /// Receives the macro name and its argument and returns the replacement text.
        /// </summary>
        private delegate string ReplaceMacroCallback(string MacroName, string Argument);
        /// <summary>
        /// Each instance builds its own table from GetDefault when it is constructed.
        /// </summary>
        private Dictionary<string, ReplaceMacroCallback> MacroConversions = GetDefault();
        internal MacroManager()
        {

        }

        private static Dictionary<string, ReplaceMacroCallback> GetDefault()
        {
            Dictionary<string, ReplaceMacroCallback> Result = new Dictionary<string, ReplaceMacroCallback>();
            string[] macroDefinitions = new string[]
            {
                "D","B","I","U","P","DL","DT","DD","TABLE","TR","TH","TD","OL","UL",
                "LI","BIG","SMALL","LINK","LINK2","RED","BLUE","GREEN","YELLOW","BLACK","WHITE",
                "D_CODE","DDOC","DDOC_COMMENT","DDOC_SECTIONS"
            };
            macroDefinitions.ToList().ForEach(c =>
            {
                // Dictionary.Add throws on a duplicate key, so every name in the list above must
                // be distinct.
                Result.Add(c, (name, arg) => arg);
            });
            return Result;
        }

        internal void ExtractMacros(string DocText)
        {

        }

        internal string RunPostProcess(string DocText)
        {
            return DocText;
        }
    }
}
