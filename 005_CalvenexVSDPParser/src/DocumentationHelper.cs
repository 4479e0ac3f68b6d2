/*
 * Builds the text shown to the user for a symbol. The text has an optional title line, a note
 * naming the original of an alias, and a fallback to the documentation of a same-named field or
 * property in the owning type. Documentation sections follow in the order set by the DefaultDocs
 * option, then the declaring file. DefaultDocs and ViewDocumentation are static state read from
 * options once and kept current by the OptionChanged handler. AppendDoc adds one section at a time
 * and records each section name per statement, so no section is shown twice for the same
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PackageUtils;
using VSDP.Common;

namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// Provides a method to obtain easy documentation lookup for references.
    /// </summary>
    public static class DocumentationHelper
    {
        /// <summary>
        /// Section names in display order. An entry of "ALL" expands to the summary plus every
        /// child section of the documentation.
        /// </summary>
        private static string[] DefaultDocs;
        private static bool ViewDocumentation;
        static DocumentationHelper()
        {
            // These defaults apply only when the option has not been set.
            DefaultDocs = VSDPOptions.GetOption<string[]>("DocumentationShown", new[] { "Summary", "BUGS", "Throws", "DEPRECATED", "Returns", "Note", "ALL" });
            ViewDocumentation = VSDPOptions.GetOption<bool>("ViewDocumentation", true);
            // Subscribing here, once per process, lets later calls pick up changed settings
            // without reloading the class.
            VSDPOptions.OptionChanged += VSDPOptions_OptionChanged;
        }
        static void VSDPOptions_OptionChanged(string OptionName, object OldValue, object NewValue)
        {
            // Each cast assumes the new value has that option's type. Changes to any other option
            // name are ignored.
            if (OptionName == "DocumentationShown")
            {
                DefaultDocs = (string[])NewValue;
                return;
            }
            else if (OptionName == "ViewDocumentation")
            {
                ViewDocumentation = (bool)NewValue;
            }
        }
        /// <summary>
        /// Records why rStatement was chosen: as the resolved target of an alias, or as a
        /// documented field or property whose documentation stands in for an undocumented
        /// statement.
        /// </summary>
        private enum ReferenceType
        {
            None,
            Alias,
            ParentFieldOrProp
        }

        /// <summary>
        /// Gets formatted documentation displayed to the user.
        /// </summary>
        /// <param name="Symbol">An ISymbol object representing the symbol to get documentation for.  It must also implement IStatement.</param>
        /// <returns>Formatted documentation.</returns>
        public static string GetDescription(ISymbol Symbol, bool ShowTitle = true, bool ShowDeclared = true, bool IncludeSectionHeaders = true, params string[] ExcludedSections)
        {
            // A symbol that is not an IStatement gets fixed text if it is an UnknownSymbol, and an
            // empty string otherwise.
            IStatement st = Symbol as IStatement;
            if (st == null)
            {
                if (Symbol is UnknownSymbol)
                    return "Implicitly created symbol for unknown references. Perhaps you are missing an import?";
                return "";
            }
            // A caller can pass null explicitly for the params array. Replacing it with an empty
            // array lets AppendDoc loop over it without a null check.
            if (ExcludedSections == null)
                ExcludedSections = new string[0];

            IStatement rStatement = null;
            ReferenceType rType = ReferenceType.None;
            string Result = "";

            if (ShowTitle)
            {
                // Parameters are matched by exact type here. A subclass of Parameter therefore
                // gets neither label.
                if (st.StatementType == StatementType.Variable
                    && st.Scope.GetDeclarationScope().ScopeStatement.StatementType == StatementType.Method
                    && st.GetType() != typeof(Parameter))
                {
                    Result += "(local variable) ";
                }
                else if (st.GetType() == typeof(Parameter))
                {
                    Result += "(parameter) ";
                }
                Result += st.ToString();
            }

            if (st.StatementType == StatementType.Alias)
            {
                AliasStatement AliasStat = (AliasStatement)st;
                // The original name is resolved in the alias's own scope. The note is added only
                // when the resolved symbol's name differs from the written identifier.
                ISymbol original = Evaluator.EvaluateQualifiedName(AliasStat.Original, AliasStat.Scope);
                if (original != null && !(original is UnknownSymbol) && original.GetName() != AliasStat.Original.Identifier)
                {
                    Result += "\r\nOriginally '" + original.GetName() + "'.";
                    rStatement = original as IStatement;
                    rType = ReferenceType.Alias;
                }
            }

            // A named statement without documentation looks up its own name from the owning type's
            // scope. If it finds a documented variable, or a method flagged as a property, that
            // symbol replaces any alias target chosen above.
            if (!st.HasDocumentation && !String.IsNullOrWhiteSpace(st.GetName()) && VSDPOptions.GetOption<bool>("AssumeFieldDocumentation", true))
            {
                TypeDeclarationStatement tds = st.Scope.GetTypeOwning();
                if (tds != null)
                {
                    IStatement istat = Evaluator.EvaluateReference(st.GetName(), null, tds.Scope) as IStatement;
                    if (istat != null && istat.HasDocumentation)
                    {
                        if (istat.StatementType == StatementType.Variable)
                        {
                            rStatement = istat;
                            rType = ReferenceType.ParentFieldOrProp;
                        }
                        else if (istat.StatementType == StatementType.Method && istat.Modifiers.ContainsFlag(Modifier.Property))
                        {
                            rStatement = istat;
                            rType = ReferenceType.ParentFieldOrProp;
                        }
                    }
                }
            }

            if (rType == ReferenceType.ParentFieldOrProp)
            {
                Result += "\r\nNo documentation, but assuming reference to " + (rStatement.StatementType == StatementType.Variable ? "variable" : "property") + " " + rStatement.GetName() + ".";
                // Without section headers, this newline separates the note from the plain
                // documentation text that follows.
                if (!IncludeSectionHeaders)
                    Result += "\r\n";
            }
            if (ViewDocumentation)
            {
                // Each statement keeps its own set of added sections. For each option entry, the
                // statement's section comes before the referenced one. For example, DefaultDocs
                // {Summary, Returns} yields st summary, r summary, st returns, r returns.
                bool StHasDoc = st.HasDocumentation,
                    rHasDoc = rStatement != null && rStatement.HasDocumentation;
                string rName = rStatement == null ? null : rStatement.GetName();
                if(StHasDoc || rHasDoc)
                {
                    HashSet<string> addedStDocs = new HashSet<string>(),
                        addedRDocs = new HashSet<string>();
                    for (int i = 0; i < DefaultDocs.Length; i++)
                    {
                        if(StHasDoc)
                            AppendDoc(st, ref Result, DefaultDocs[i], addedStDocs, IncludeSectionHeaders, ExcludedSections);
                        if (rHasDoc)
                            AppendDoc(rStatement, ref Result, DefaultDocs[i], addedRDocs, IncludeSectionHeaders, ExcludedSections, rName);
                    }
                }
            }

            if (ShowDeclared && st.Scope != null)
                Result += "\r\n\r\nDeclared in '" + st.Scope.Root.FilePath + "'.";
            // Trim removes the leading separators left when the title is off or empty.
            return Result.Trim();
        }

        private static void AppendDoc(IStatement Statement, ref string Message,string SubDoc, HashSet<string> EnteredSections, bool IncludeSectionHeaders, string[] ExcludedSections, string ForReference = null)
        {
            // The original casing is kept for the header. The lower-cased name is used for lookup
            // and for de-duplication, and "description" counts as "summary".
            string Original = SubDoc;
            SubDoc = SubDoc.ToLower();
            if (SubDoc == "description")
                SubDoc = "summary";

            // A name is marked as entered before the exclusion and documentation checks, so an
            // excluded or missing section is not tried again for this statement.
            if (EnteredSections.Contains(SubDoc))
                return;
            EnteredSections.Add(SubDoc);

            for (int i = 0; i < ExcludedSections.Length; i++)
            {
                if (String.Equals(ExcludedSections[i], SubDoc, StringComparison.InvariantCultureIgnoreCase))
                    return;
            }

            if (!Statement.HasDocumentation)
                return;

            Documentation rootdoc = Statement.Documentation;
            // "all" recurses for Summary and then for each child name. Because "all" is already
            // entered, a child named "all" cannot recurse again, and sections already shown are
            // skipped.
            if (SubDoc == "all")
            {
                AppendDoc(Statement, ref Message, "Summary", EnteredSections, IncludeSectionHeaders, ExcludedSections, ForReference);
                foreach (Documentation subdoc in rootdoc.Children)
                    AppendDoc(Statement, ref Message, subdoc.Name, EnteredSections, IncludeSectionHeaders, ExcludedSections, ForReference);
            }
            if (SubDoc == "summary" && !String.IsNullOrWhiteSpace(rootdoc.Value))
            {
                if (IncludeSectionHeaders)
                {
                    Message += "\r\n\r\n";
                    Message += (ForReference == null ? "Summary" : "Summary for " + ForReference) + ":\r\n";
                    // Each newline is followed by a tab, so continuation lines stay indented under
                    // the header.
                    Message += "\t" + rootdoc.Value.Replace("\n", "\n\t");
                    return;
                }
                Message += rootdoc.Value;
                return;
            }
            else
            {
                // Other sections are looked up by name and shown if they have text or children.
                // Children are printed on their own lines as "name = value", at two tabs.
                Documentation doc = rootdoc.TryGetDocumentation(SubDoc);
                string val = doc == null ? null : doc.Value;
                if (!String.IsNullOrWhiteSpace(val) || (doc != null && doc.Children.Count > 0))
                {
                    if (IncludeSectionHeaders)
                    {
                        Message += "\r\n\r\n";
                        Message += Original + ":";
                    }
                    if(!String.IsNullOrWhiteSpace(val))
                        Message += (Message.Length > 0 && IncludeSectionHeaders == true ? "\r\n\t" : "\t") + val.Replace("\n", "\n\t");
                    if (doc != null)
                    {
                        foreach (Documentation child in doc.Children)
                            Message += (Message.Length > 0 && IncludeSectionHeaders == true ? "\r\n\t\t" : "\t\t") + child.Name + " = " + child.Value.Replace("\n", "\n\t\t");
                    }
                }
            }
        }
    }
}
