using System;
using System.Linq;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell.Interop;
using Calvenex.VSDP.Parser;
using System.Collections.ObjectModel;

namespace Calvenex.VSDP.EditorExtensions
{
    public class ImportAction : ISmartTagAction
    {
        private ITextBuffer Buffer;
        private IStatement _Statement;
        private string ModuleName;
        private Modifier ImportModifiers;

        /// <summary>
        /// Creates a smart tag that, on invoke, imports the entire specified statement into the module
        /// that is currently being edited with the import types specified in "ImportModifier".
        /// </summary>
        public ImportAction(ITextBuffer Buffer, IStatement Statement, Modifier ImportModifiers)
        {
            this.Buffer = Buffer;
            this._Statement = Statement;
            // The module name comes from the root of the statement's scope. So the import names
            // the whole module that declares it, not the statement.
            ModuleName = ((IScope)Statement.Scope.Root).GetName();
            this.ImportModifiers = ImportModifiers;

            // The check comes after the fields are set, but an invalid modifier still throws
            // before the action can be used.
            if (ImportModifiers != Modifier.Private && ImportModifiers != Modifier.Public
                && ImportModifiers != Modifier.Static)
                throw new ArgumentException("Expected private, public, or static import modifier.");
        }

        /// <summary>
        /// Gets the statement that will be imported when invoked.
        /// </summary>
        public IStatement Statement
        {
            get { return _Statement; }
        }


        public System.Collections.ObjectModel.ReadOnlyCollection<Microsoft.VisualStudio.Language.Intellisense.SmartTagActionSet> ActionSets
        {
            get { return null; }
        }

        /// <summary>
        /// Returns a description of the operation this smarttag will perform.
        /// </summary>
        public string DisplayText
        {
            get {
                if (ImportModifiers == Modifier.Static)
                {
                    return "Selectively import " + _Statement.GetName() + " from " + ModuleName + ".";
                }

                var vis = ImportModifiers == Modifier.Public ? "Publicly" :
                    ImportModifiers == Modifier.Private ? "Privately" :
                    ImportModifiers.ToString();

                return vis + " import " + ModuleName + ".";
            }
        }

        /// <summary>
        /// Icon is null because of the lightbulb.
        /// </summary>
        public ImageSource Icon
        {
            get { return null; }
        }

        /// <summary>
        /// Imports the specified type.
        /// </summary>
        public void Invoke()
        {
            string text = Buffer.CurrentSnapshot.GetText();
            // The first "module" anywhere in the text is used, even inside a comment or string.
            // Without a match, the import goes after the first line.
            int iStrategicModule = text.IndexOf("module");

            if (iStrategicModule == -1)
            {
                iStrategicModule = 0;
            }

            var Point = Buffer.CurrentSnapshot.GetLineFromPosition(iStrategicModule);
            // The import goes at the start of the next line, or after a new line break when the
            // module line is the last line in the buffer.
            bool IsLastLine = Point.LineNumber == Point.Snapshot.LineCount - 1;
            if (!IsLastLine)
                Point = Point.Snapshot.GetLineFromLineNumber(Point.LineNumber + 1);

            string Insert;

            if (ImportModifiers == Modifier.Private || ImportModifiers == Modifier.Public)
            {
                Insert = ImportModifiers.ToString().ToLower() + " import " + ModuleName + ";";
            }
            else if (ImportModifiers == Modifier.Static)
            {
                Insert = "import " + ModuleName + " : " + _Statement.GetName() + ";";
            }
            else
            {
                throw new ArgumentException("Unknown import type.");
            }

            Buffer.Insert(IsLastLine ? Point.End : Point.Start, IsLastLine ? "\r\n" + Insert : Insert + "\r\n");
        }


        public bool IsEnabled
        {
            get { return true; }
        }
    }
}
