/*
 * Loads configuration-dependent build settings into a property page, lets the property grid edit
 * them, and writes them back to the project configuration. BindProperties reads each setting
 * through GetConfigProperty, using GBP for booleans and GSP for semicolon-separated lists, then
 * keeps copies of the three lists. Setters raise IsDirty only when a value actually changes, and
 * lists are compared by content through ArrayEquals. ApplyChanges writes every setting back
 * through SBP and SSP, retakes the copies and clears IsDirty. IsPageDirty also compares each list
 * with its copy, so an element changed inside the same array instance still counts as an edit.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio;

namespace Calvenex.VSDP
{
    [Guid("4B00A3DC-2371-4B62-988D-D04B23D3F023")]
    [ComVisible(true)]
    public class ProjectConfigurablePropertyPage : SettingsPage
    {
        public ProjectConfigurablePropertyPage()
        {
            base.Name = "Configuration Dependent Properties";
        }     
        
        #region Page Overridden methods
        /// <summary>
        /// Fields are assigned directly rather than through the properties, so loading never raises
        /// IsDirty. A boolean that is missing or unparsable loads as false, which replaces field
        /// initializers such as the true default of _DisplayThreadLocal.
        /// </summary>
        protected override void BindProperties()
        {
            // Get the project extra properties and assign them to our local variables
            _Optimize = GBP("OptimizeCode");
            _Inline=GBP("AllowInlining");
            _RemoveBoundaryChecks=GBP("RemoveBoundaryChecks");
            _DisplayThreadLocal=GBP("DisplayThreadLocal");
            _CompileUnitTests=GBP("CompileUnitTests");
            _AddSymbolicDebugInfo=GBP("AddSymbolicDebugInfo");
            _GenerateCodeCoverage=GBP("GenerateCodeCoverage");
            _CompileDebug=GBP("CompileDebug");
            _ReleaseMode=GBP("ReleaseMode");
            _ExtraCommandLine=GSP("AdditionalParameters");
            _LibraryIncludes=GSP("LibraryIncludes");
            _ImportPaths=GSP("ImportPaths");

            // Separate copies are needed because the grid may edit the live array instance. A
            // setter handed that same instance sees it as equal to the field and does not raise
            // IsDirty, so only these copies reveal the change.
            ImportPathClone = CloneArray(_ImportPaths);
            LibraryIncludeClone = CloneArray(_LibraryIncludes);
            ExtraCommandLineClone = CloneArray(_ExtraCommandLine);
        }
        #endregion


       
        protected override int ApplyChanges()
        {
            // Without a project manager nothing can be written, so the call fails before any
            // property is touched.
            if (null == ProjectMgr)
            {
                return VSConstants.E_INVALIDARG;
            }

            // Only IsDirty is checked here. A change made inside a list array is reflected in
            // IsDirty only after IsPageDirty has run.
            if (IsDirty)
            {
                SBP("OptimizeCode",_Optimize);
                SBP("AllowInlining",_Inline);
                SBP("RemoveBoundaryChecks",_RemoveBoundaryChecks);
                SBP("DisplayThreadLocal",_DisplayThreadLocal);
                SBP("CompileUnitTests",_CompileUnitTests);
                SBP("GenerateCodeCoverage",_GenerateCodeCoverage);
                SBP("AddSymbolicDebugInfo",_AddSymbolicDebugInfo);
                SBP("CompileDebug",_CompileDebug);
                SBP("ReleaseMode",_ReleaseMode);
                // SSP cleans the field's own array in place, removing quotes and trimming. The
                // copies taken below therefore match the stored text rather than the raw input.
                SSP("AdditionalParameters",_ExtraCommandLine);
                SSP("LibraryIncludes",_LibraryIncludes);
                SSP("ImportPaths",_ImportPaths);

                // The snapshots are retaken from the values written, so the page reads as clean.
                ImportPathClone = CloneArray(_ImportPaths);
                LibraryIncludeClone = CloneArray(_LibraryIncludes);
                ExtraCommandLineClone = CloneArray(_ExtraCommandLine);
                IsDirty = false;
            }
            return VSConstants.S_OK;
        }
        #region Settings

        /// <summary>
        /// Each setter returns early on an equal value, so assigning the current value leaves the
        /// page clean.
        /// </summary>
        private bool _Optimize;

        /// <summary>
        /// A value indicating whether code should be optimized.
        /// </summary>
        [Category("Compile"), DisplayName("Optimize Code"), Description("A value indicating whether code should be optimized.")]
        public bool OptimizeCode { get { return _Optimize; } set { if (value == _Optimize) return; _Optimize = value; IsDirty = true; } }

        private bool _Inline;

        /// <summary>
        /// A value indicating whether inlining should be performed.
        /// </summary>
        [Category("Compile"), DisplayName("Allow Inlining"), Description("A value indicating whether inlining should be performed.")]
        public bool AllowInlining { get { return _Inline; } set { if (value == _Inline)return; _Inline = value;  IsDirty = true; } }

        private bool _RemoveBoundaryChecks;

        /// <summary>
        /// Indicates whether to remove array boundary checks.
        /// </summary>
        [Category("Compile"), DisplayName("Remove Array Boundary Checks"), Description("Indicates whether to remove array boundary checks.")]
        public bool RemoveBoundaryChecks { get { return _RemoveBoundaryChecks; } set { if (value == _RemoveBoundaryChecks)return; _RemoveBoundaryChecks = value;  IsDirty = true; } }

        /// <summary>
        /// This true default, like the others, holds only until BindProperties overwrites it with
        /// the stored value or false.
        /// </summary>
        private bool _DisplayThreadLocal = true;

        /// <summary>
        /// If set to true, threadlocal variables will be displayed.
        /// </summary>
        [Category("Output"), DisplayName("Display Threadlocal Variables"), Description("If set to true, threadlocal variables will be displayed.")]
        public bool DisplayThreadLocal { get { return _DisplayThreadLocal; } set { if (value == _DisplayThreadLocal) return; _DisplayThreadLocal = value; IsDirty = true; } }

        private bool _CompileUnitTests = true;

        /// <summary>
        /// If set to true, compiles in unit tests.
        /// </summary>
        [Category("Compile"), DisplayName("Compile Unittests"), Description("If set to true, compiles in unit tests.")]
        public bool CompileUnitTests { get { return _CompileUnitTests; } set { if (value == _CompileUnitTests) return; _CompileUnitTests = value; IsDirty = true; } }

        private bool _GenerateCodeCoverage = true;

        /// <summary>
        /// Indicates whether to generate a code coverage file.
        /// </summary>
        [Category("Output"), DisplayName("Generate CodeCoverage"), Description("Indicates whether to generate a code coverage file.")]
        public bool GenerateCodeCoverage { get { return _GenerateCodeCoverage; } set { if (value == _GenerateCodeCoverage) return; _GenerateCodeCoverage = value; IsDirty = true; } }

        private bool _AddSymbolicDebugInfo = true;

        /// <summary>
        /// Indicates whether to generate symbolic debug information.
        /// </summary>
        [Category("Compile"), DisplayName("Add Symbolic Debug Info"), Description("Indicates whether to generate symbolic debug information.")]
        public bool AddSymbolicDebugInfo { get { return _AddSymbolicDebugInfo; } set { if (value == _AddSymbolicDebugInfo)return; _AddSymbolicDebugInfo = value; IsDirty = true; } }

        private bool _CompileDebug = true;

        /// <summary>
        /// Determines whether to compile in debug code.
        /// </summary>
        [Category("Compile"), DisplayName("Compile Debug"), Description("Determines whether to compile in debug code.")]
        public bool CompileDebug { get { return _CompileDebug; } set { if (value == _CompileDebug) return; _CompileDebug = value; IsDirty = true; } }

        private bool _ReleaseMode;

        /// <summary>
        /// Indicates whether to compile in release mode.
        /// </summary>
        [Category("Compile"), DisplayName("Release Mode"), Description("Indicates whether to compile in release mode.")]
        public bool ReleaseMode
        {
            get { return _ReleaseMode; }
            set { if (value == _ReleaseMode) return; _ReleaseMode = value; IsDirty = true; }
        }

        /// <summary>
        /// Starting with an empty array keeps the field non-null before loading. GSP never returns
        /// null either.
        /// </summary>
        private string[] _ExtraCommandLine = new string[0];

        /// <summary>
        /// Any additional command line parameters to be sent to the compiler.
        /// </summary>
        [Category("Compile"), DisplayName("Additional Parameters"), Description("Any additional command line parameters to be sent to the compiler.")]
        public string[] AdditionalParameters { get { return _ExtraCommandLine; } set { if (ArrayEquals(value, _ExtraCommandLine))return; _ExtraCommandLine = value; IsDirty = true; } }

        private string[] _ImportPaths = new string[0];

        /// <summary>
        /// The path to any extra folders (excluding the current project and any referenced 
        /// projects) to be scanned for imports.
        /// </summary>
        [Category("Compile"), DisplayName("Import Paths"), Description("The path to any extra folders (excluding the current project and any referenced projects) to be scanned for imports.")]
        public string[] ImportPaths { get { return _ImportPaths; } set{ if(ArrayEquals(value,_ImportPaths))return; _ImportPaths=value; IsDirty=true;} }

        private string[] _LibraryIncludes = new string[0];

        /// <summary>
        /// The path to any extra libraries (excluding the current project and any referenced projects) to be linked.
        /// </summary>
        [Category("Compile"),DisplayName("Library Includes"),Description("The path to any extra libraries (excluding the current project and any referenced projects) to be linked.")]
        public string[] LibraryIncludes { get { return _LibraryIncludes; } set { if (ArrayEquals(value, _LibraryIncludes)) return; _LibraryIncludes = value; IsDirty = true; } }
        #endregion

        /// <summary>
        /// Two null arrays are equal, and a null paired with a non-null array is not. Otherwise,
        /// length and then each element are compared with ordinal, case-sensitive string equality,
        /// in order. For example, {"a","b"} against {"a","B"} or {"b","a"} returns false.
        /// </summary>
        private static bool ArrayEquals(string[] First, string[] Second)
        {
            if (First == null || Second == null)
                if (First != null || Second != null)	// Only one of them is null
                    return false;

            if (First == null || Second == null)	// Both are null
                return true;

            if (object.ReferenceEquals(First, Second))	// Both are the same array
                return true;

            if (First.Length != Second.Length)
                return false;

            for (int i = 0; i < First.Length; i++)
                if (First[i] != Second[i])
                    return false;

            return true;
        }

        #region Helpers
        /// <summary>
        /// Boolean.TryParse accepts "True" or "false" in any letter case. Anything else, such as
        /// "1" or "yes", or a blank or missing value, yields false.
        /// </summary>
        private bool GBP(string PropertyName)
        {
            string Value = GetConfigProperty(PropertyName);
            bool vb;
            if (String.IsNullOrWhiteSpace(Value) || !Boolean.TryParse(Value, out vb)) vb = false;
            return vb;
        }

        /// <summary>
        /// Empty entries are dropped but entries are not trimmed. For example, "a;;b;" gives
        /// {"a","b"}, and " a; b" gives {" a"," b"}. A blank value gives an empty array, never
        /// null.
        /// </summary>
        private string[] GSP(string PropertyName)
        {
            string Value = GetConfigProperty(PropertyName);
            string[] strings;

            if (String.IsNullOrWhiteSpace(Value))
                strings = new string[0];
            else
                strings = Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            return strings;
        }

        /// <summary>
        /// A shallow copy is enough because strings are immutable. Only a distinct array instance
        /// is needed for comparison.
        /// </summary>
        private string[] CloneArray(string[] Input)
        {
            string[] Copy = new string[Input.Length];
            for(int i=0;i<Copy.Length;i++)
            {
                Copy[i]=Input[i];
            }
            return Copy;
        }

        /// <summary>
        /// These hold the list values as last loaded or saved, and IsPageDirty compares the live
        /// fields against them.
        /// </summary>
        private string[] ImportPathClone;
        private string[] LibraryIncludeClone;
        private string[] ExtraCommandLineClone;

        /// <summary>
        /// A null list is stored as an empty string. Every double quote is removed, not only
        /// surrounding ones, and each entry is trimmed. For example, {"\"C:\\a b\" ", "x"} is
        /// written as C:\a b;x. An entry containing ';' comes back as separate entries on the next
        /// GSP read.
        /// </summary>
        private void SSP(string PropertyName, string[] Value)
        {
            if (Value == null)
                Value = new string[0];

            for (int i = 0; i < Value.Length; i++)
                Value[i] = Value[i].Replace("\"", "").Trim();

            SetConfigProperty(PropertyName, String.Join(";", Value));
        }

        private void SBP(string PropertyName, bool Value)
        {
            // bool.ToString produces "True" or "False", which GBP parses back unchanged.
            SetConfigProperty(PropertyName, Value.ToString());
        }

        #endregion

        /// <summary>
        /// When the base reports a dirty page, the lists are not compared at all.
        /// </summary>
        public override int IsPageDirty()
        {
            int result = base.IsPageDirty();

            // S_FALSE from the base means clean, so the lists are checked as a second test.
            if (result == VSConstants.S_FALSE)
            {
                //If any one of the arrays are different, mark it as dirty
                if (!ArrayEquals(_ExtraCommandLine, ExtraCommandLineClone)
                    || !ArrayEquals(_LibraryIncludes, LibraryIncludeClone)
                    || !ArrayEquals(_ImportPaths, ImportPathClone))
                {
                    // Setting IsDirty as well as returning S_OK lets ApplyChanges pass its IsDirty
                    // check and write the lists.
                    result = VSConstants.S_OK;
                    IsDirty = true;
                }
            }

            return result;
        }
     
    }
}
