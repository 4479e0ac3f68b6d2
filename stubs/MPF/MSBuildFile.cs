// Stand-in for MSBuild's evaluation of a project file (what the managed project framework keeps as
// a project's BuildProject). Neither Mono's own Microsoft.Build nor the served Microsoft.Build
// packages evaluate a project here (Mono's loads an empty project and leaves AddItem/SetProperty
// unimplemented; the packages refuse to run on Mono), so this reads and writes the MSBuild XML
// itself: property groups with their conditions, item groups with their metadata.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.VisualStudio.Project
{
    public class MSBuildFile
    {
        public static readonly XNamespace Namespace = "http://schemas.microsoft.com/developer/msbuild/2003";

        public XDocument Document { get; private set; }
        public string FullPath { get; set; }

        private XElement Root { get { return Document.Root; } }

        private MSBuildFile(XDocument Document, string FullPath)
        {
            this.Document = Document;
            this.FullPath = FullPath;
        }

        public static MSBuildFile Load(string FullPath)
        {
            return new MSBuildFile(XDocument.Load(FullPath), Path.GetFullPath(FullPath));
        }

        public void Save()
        {
            Save(FullPath);
        }

        public void Save(string FileName)
        {
            FileName = Path.GetFullPath(FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            Document.Save(FileName);
            FullPath = FileName;
        }

        #region properties

        /// <summary>Evaluates the file's properties in order, as MSBuild does: a group or property whose
        /// condition fails is skipped, $(Name) is expanded from what is defined so far, and a global
        /// property (Configuration when given) is never overridden by the file.</summary>
        public Dictionary<string, string> Evaluate(string Configuration)
        {
            var Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!String.IsNullOrEmpty(Configuration))
                Globals["Configuration"] = Configuration;
            var Values = new Dictionary<string, string>(Globals, StringComparer.OrdinalIgnoreCase);
            foreach (var Group in Root.Elements(Namespace + "PropertyGroup"))
            {
                if (!IsTrue(Group, Values))
                    continue;
                foreach (var Property in Group.Elements())
                {
                    string Name = Property.Name.LocalName;
                    if (Globals.ContainsKey(Name) || !IsTrue(Property, Values))
                        continue;
                    Values[Name] = Expand(Property.Value, Values);
                }
            }
            return Values;
        }

        /// <summary>The property's evaluated value, or null when the file does not define it.</summary>
        public string GetPropertyValue(string Name, string Configuration = null)
        {
            string Value;
            return Evaluate(Configuration).TryGetValue(Name, out Value) ? Value : null;
        }

        /// <summary>Sets a property for every configuration: in the unconditioned group that holds
        /// it, or else in the first unconditioned group.</summary>
        public void SetProperty(string Name, string Value)
        {
            var Groups = Root.Elements(Namespace + "PropertyGroup").Where(g => g.Attribute("Condition") == null).ToList();
            SetPropertyIn(Groups, Name, Value, null);
        }

        /// <summary>Sets a property for one configuration: in a group whose condition holds for that
        /// configuration alone, created when there is none.</summary>
        public void SetConfigurationProperty(string Configuration, string Name, string Value)
        {
            var Own = Evaluate(Configuration);
            var Other = Evaluate("\u0001" + Configuration);
            var Groups = Root.Elements(Namespace + "PropertyGroup")
                .Where(g => g.Attribute("Condition") != null && IsTrue(g, Own) && !IsTrue(g, Other)).ToList();
            string Platform;
            Own.TryGetValue("Platform", out Platform);
            string Condition = String.IsNullOrEmpty(Platform)
                ? " '$(Configuration)' == '" + Configuration + "' "
                : " '$(Configuration)|$(Platform)' == '" + Configuration + "|" + Platform + "' ";
            SetPropertyIn(Groups, Name, Value, Condition);
        }

        private void SetPropertyIn(List<XElement> Groups, string Name, string Value, string NewGroupCondition)
        {
            var Property = Groups.SelectMany(g => g.Elements(Namespace + Name)).LastOrDefault();
            if (Property == null)
            {
                var Group = Groups.FirstOrDefault();
                if (Group == null)
                {
                    Group = new XElement(Namespace + "PropertyGroup");
                    if (NewGroupCondition != null)
                        Group.SetAttributeValue("Condition", NewGroupCondition);
                    AddGroup(Group, "PropertyGroup");
                }
                Property = new XElement(Namespace + Name);
                Group.Add(Property);
            }
            if (Property.Value != (Value ?? ""))
                Property.Value = Value ?? "";
        }

        /// <summary>The configuration names the file declares: ProjectConfiguration items and the
        /// '$(Configuration)' conditions of its property groups.</summary>
        public IEnumerable<string> GetConfigurationNames()
        {
            return GetConfigurationParts(0);
        }

        private IEnumerable<string> GetConfigurationParts(int Part)
        {
            var Names = new List<string>();
            foreach (var Item in GetItems("ProjectConfiguration"))
                Names.Add(Item.Include.Split('|').ElementAtOrDefault(Part));
            var Pattern = new Regex(@"'\$\(Configuration\)(\|\$\(Platform\))?'\s*==\s*'([^']*)'");
            foreach (var Group in Root.Elements(Namespace + "PropertyGroup"))
            {
                var Condition = (string)Group.Attribute("Condition");
                var Match = Condition == null ? null : Pattern.Match(Condition);
                if (Match != null && Match.Success && (Part == 0 || Match.Groups[1].Success))
                    Names.Add(Match.Groups[2].Value.Split('|').ElementAtOrDefault(Part));
            }
            return Names.Where(n => !String.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        #endregion

        #region items

        public IEnumerable<ProjectElement> GetItems(string ItemType = null)
        {
            return Root.Elements(Namespace + "ItemGroup").SelectMany(g => g.Elements())
                .Where(e => e.Attribute("Include") != null && (ItemType == null || e.Name.LocalName == ItemType))
                .Select(e => new ProjectElement(this, e)).ToList();
        }

        /// <summary>Adds an item to the group that already holds items of its type, or to a new group.</summary>
        public ProjectElement AddItem(string ItemType, string Include)
        {
            var Group = Root.Elements(Namespace + "ItemGroup").FirstOrDefault(g => g.Elements(Namespace + ItemType).Any());
            if (Group == null)
            {
                Group = new XElement(Namespace + "ItemGroup");
                AddGroup(Group, "ItemGroup");
            }
            var Element = new XElement(Namespace + ItemType, new XAttribute("Include", Include));
            Group.Add(Element);
            return new ProjectElement(this, Element);
        }

        /// <summary>An item that is not written to the file (a folder known only from the files in it).</summary>
        public ProjectElement CreateVirtualItem(string ItemType, string Include)
        {
            return new ProjectElement(this, new XElement(Namespace + ItemType, new XAttribute("Include", Include)));
        }

        /// <summary>Puts a new group after the last group of its kind, or at the end.</summary>
        private void AddGroup(XElement Group, string Kind)
        {
            var Last = Root.Elements(Namespace + Kind).LastOrDefault();
            if (Last != null)
                Last.AddAfterSelf(Group);
            else
                Root.Add(Group);
        }

        #endregion

        #region conditions

        private static readonly Regex PropertyReference = new Regex(@"\$\(([^)]+)\)");

        private static string Expand(string Text, Dictionary<string, string> Values)
        {
            return PropertyReference.Replace(Text, m =>
            {
                string Value;
                return Values.TryGetValue(m.Groups[1].Value.Trim(), out Value) ? Value : "";
            });
        }

        private static bool IsTrue(XElement Element, Dictionary<string, string> Values)
        {
            var Condition = (string)Element.Attribute("Condition");
            return String.IsNullOrWhiteSpace(Condition) || Evaluate(Condition, Values);
        }

        /// <summary>Conditions of the form 'a' == 'b' or 'a' != 'b', joined with "and" / "or" (and
        /// binding first), compared without regard to case as MSBuild compares.</summary>
        private static bool Evaluate(string Condition, Dictionary<string, string> Values)
        {
            return Regex.Split(Condition, @"\s+or\s+", RegexOptions.IgnoreCase).Any(Any =>
                Regex.Split(Any, @"\s+and\s+", RegexOptions.IgnoreCase).All(Term =>
                {
                    var Match = Regex.Match(Term.Trim().Trim('(', ')').Trim(), @"^'([^']*)'\s*(==|!=)\s*'([^']*)'$");
                    if (!Match.Success)
                        throw new NotSupportedException("Unsupported MSBuild condition: " + Condition);
                    bool Equal = String.Equals(Expand(Match.Groups[1].Value, Values).Trim(), Expand(Match.Groups[3].Value, Values).Trim(), StringComparison.OrdinalIgnoreCase);
                    return Match.Groups[2].Value == "==" ? Equal : !Equal;
                }));
        }

        #endregion
    }

    /// <summary>One item of the project file (a Compile, Folder, ProjectReference... element).</summary>
    public class ProjectElement
    {
        private readonly MSBuildFile File;
        internal readonly XElement Element;

        internal ProjectElement(MSBuildFile File, XElement Element)
        {
            this.File = File;
            this.Element = Element;
        }

        public string ItemName { get { return Element.Name.LocalName; } }
        public string Include { get { return (string)Element.Attribute("Include"); } }

        /// <summary>Include reads the item's Include; any other name reads its metadata element
        /// (null when absent).</summary>
        public string GetMetadata(string Name)
        {
            if (Name == ProjectFileConstants.Include)
                return Include;
            var Metadata = Element.Element(MSBuildFile.Namespace + Name);
            return Metadata == null ? null : Metadata.Value;
        }

        public void SetMetadata(string Name, string Value)
        {
            if (Name == ProjectFileConstants.Include)
                Element.SetAttributeValue("Include", Value);
            else
                Element.SetElementValue(MSBuildFile.Namespace + Name, Value);
        }

        /// <summary>The full path of the file or folder the item names, relative to the project file.</summary>
        public string GetFullPathForElement()
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(File.FullPath), Include.Replace('\\', Path.DirectorySeparatorChar)));
        }
    }

    /// <summary>Names of the project file's item types and metadata the framework uses.</summary>
    public static class ProjectFileConstants
    {
        public const string Include = "Include";
        public const string Compile = "Compile";
        public const string Content = "Content";
        public const string EmbeddedResource = "EmbeddedResource";
        public const string None = "None";
        public const string Folder = "Folder";
        public const string ProjectReference = "ProjectReference";
        public const string SubType = "SubType";
        public const string Name = "Name";
        public const string Project = "Project";
    }
}
