/*
 * Converts between this package's MSBuild project files (.vsdproj) and an XML DProject format
 * (.visualdproj). Import reads a DProject, builds a new MSBuild document through WriteProject and
 * its Create helpers, copies the listed source files beside it, and adds the project to the open
 * solution. Export walks a project's compile items, copies them to a target folder and writes a
 * DProject with matching Config elements. Both directions map the same property names, with flags
 * written as "True"/"False" in MSBuild and "1"/"0" in DProject, and each warns at most once per
 * project before overwriting an existing file.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using Calvenex.VSDP.Project;
using PackageUtils;
using System.Xml;

namespace Calvenex.VSDP
{
  public static partial class VisualDTools
  {
    /// <summary>
    /// CreateElement places every element in this namespace, and the root Project element declares
    /// it.
    /// </summary>
    private const string MSBuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";

    /// <summary>
    /// Creates TargetPath if needed, then exports each project in the open solution whose node is a
    /// VSDPProject into its own subfolder. For example, C:\Out with project Foo gives C:\Out\Foo\.
    /// Other project kinds are skipped silently, and the success box appears after the loop however
    /// many were exported, including none.
    /// </summary>
    public static void ExportSolution(String TargetPath)
    {
      if (!Directory.Exists(TargetPath))
        Directory.CreateDirectory(TargetPath);

      // The DTE automation object, fetched from the global service provider, gives access to the
      // open solution.
      var _dte = (DTE)Package.GetGlobalService(typeof(SDTE));

      foreach (OAProject ProjAutomate in _dte.Solution.EnumerateProjects())
      {
        VSDPProject VSProj = ProjAutomate.Project as VSDPProject;
        if (VSProj != null)
        {
          ExportProject(VSProj, TargetPath + "\\" + ProjAutomate.Name + "\\");
        }
      }

      VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, "Successfully exported all projects.", "Project Exported",
              OLEMSGICON.OLEMSGICON_INFO, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
    }

    /// <summary>
    /// Loads the DProject at ProjectPath and writes &lt;solution
    /// folder&gt;\&lt;name&gt;\&lt;name&gt;.vsdproj, where name is the file name without its
    /// extension. For example, C:\src\Game.visualdproj with a solution at C:\Sln\S.sln gives
    /// C:\Sln\Game\Game.vsdproj. Source files are resolved against ProjectPath's folder.
    /// AddFromFile opens the file from disk, so it comes only after WriteProject has saved it.
    /// </summary>
    public static void ImportProject(string ProjectPath)
    {
      XmlDocument Document = new XmlDocument();
      Document.Load(ProjectPath);
      DTE _DTE = (DTE)Package.GetGlobalService(typeof(SDTE));
      string ProjectName = Path.GetFileNameWithoutExtension(ProjectPath);
      var OutputPath = Path.GetFullPath(Path.GetDirectoryName(_DTE.Solution.FullName) + "\\" + ProjectName + "\\" + ProjectName + ".vsdproj");
      // CreateDirectory does nothing when the folder already exists.
      Directory.CreateDirectory(Path.GetDirectoryName(OutputPath));

      WriteProject(Document, ProjectName, OutputPath, Path.GetDirectoryName(ProjectPath));

      _DTE.Solution.AddFromFile(OutputPath);
    }

    /// <summary>
    /// Writes &lt;Folder&gt;\&lt;folder name&gt;.vsdproj as ImportProject writes an imported project, from a
    /// DProject with Debug and Release configurations of default values and no files; returns its path.
    /// </summary>
    public static string CreateFolderProject(string Folder)
    {
      XmlDocument Document = new XmlDocument();
      Document.LoadXml("<DProject><Config name=\"Debug\" /><Config name=\"Release\" /></DProject>");
      // TrimEnd removes trailing separators so that GetFileName returns the folder's own name:
      // "C:\Work\Lib\" gives "Lib" rather than an empty string.
      string ProjectName = Path.GetFileName(Path.GetFullPath(Folder).TrimEnd('\\', '/'));
      string OutputPath = Path.GetFullPath(Folder + "\\" + ProjectName + ".vsdproj");

      // The folder serves as both output and source directory. The DProject lists no files, so
      // CreateFiles copies nothing.
      WriteProject(Document, ProjectName, OutputPath, Folder);
      return OutputPath;
    }

    /// <summary>
    /// Builds the MSBuild document in a fixed order: XML declaration, Project root, the
    /// ProjectConfigurations group, the Compile group (copying files as it goes), the Globals
    /// group, then the Debug and Release groups. Nothing is saved until every step has finished, so
    /// an exception part way leaves no project file, though files already copied remain.
    /// </summary>
    private static void WriteProject(XmlDocument Document, string ProjectName, string OutputPath, string SourceDirectory)
    {
      XmlDocument CreatedProject = new XmlDocument();

      //Create Header
      CreatedProject.AppendChild(CreatedProject.CreateXmlDeclaration("1.0", "utf-8", null));
      var ProjElement = CreateElement(CreatedProject, CreatedProject, "Project", "xmlns", MSBuildNamespace);
      CreateConfigGroups(CreatedProject, ProjElement);

      var CompileGroup = CreateElement(CreatedProject, ProjElement, "ItemGroup");
      // Include values keep the DProject's relative paths, and each file is copied to the same
      // relative spot under the new project's folder, so the Include resolves there.
      CreateFiles(CreatedProject, Document, CompileGroup, Path.GetDirectoryName(OutputPath), SourceDirectory);
      CreateGlobalProperties(CreatedProject, Document, ProjElement, ProjectName);
      CreateConfigProperties(CreatedProject, ProjElement, Document, "Debug");
      CreateConfigProperties(CreatedProject, ProjElement, Document, "Release");
      CreatedProject.Save(OutputPath);
    }

    /// <summary>
    /// Appends a PropertyGroup conditioned on the configuration, for example " '$(Configuration)'
    /// == 'Release' ". It then fills the group from the first DProject Config whose name attribute
    /// matches ConfigName, ignoring case. When no Config matches, the group stays empty rather than
    /// being filled with defaults.
    /// </summary>
    private static void CreateConfigProperties(XmlDocument CreatedProject, XmlElement ProjectElement, XmlDocument VDDocument, string ConfigName)
    {
      var PropGroup = CreateElement(CreatedProject, ProjectElement, "PropertyGroup", "Condition", " '$(Configuration)' == '" + ConfigName + "' ");
      XmlElement Config = null;
      foreach (XmlElement ConfigItem in VDDocument["DProject"].GetElementsByTagName("Config"))
      {
        if (ConfigItem.Attributes["name"] != null && ConfigItem.Attributes["name"].Value.ToLower() == ConfigName.ToLower())
        {
          Config = ConfigItem;
          break;
        }
      }

      if (Config == null)
        return;

      // Missing or unreadable flags fall back to defaults that depend on the configuration. For
      // Release with no optimize element, OptimizeCode becomes "True"; for Debug it becomes
      // "False". vtls defaults to true in both, and unit tests default on only in Debug.
      // bool.ToString writes "True" or "False".
      bool IsDebug = ConfigName.ToLower() == "debug";
      CreateElement(CreatedProject, PropGroup, "OptimizeCode").InnerText = GetBoolElementVD(Config, "optimize", !IsDebug).ToString();
      CreateElement(CreatedProject, PropGroup, "AllowInlining").InnerText = GetBoolElementVD(Config, "useInline", !IsDebug).ToString();
      CreateElement(CreatedProject, PropGroup, "RemoveBoundaryChecks").InnerText = GetBoolElementVD(Config, "noboundscheck", !IsDebug).ToString();
      CreateElement(CreatedProject, PropGroup, "DisplayThreadLocal").InnerText = GetBoolElementVD(Config, "vtls", true).ToString();
      CreateElement(CreatedProject, PropGroup, "CompileUnitTests").InnerText = GetBoolElementVD(Config, "useUnitTests", IsDebug).ToString();

      string Out = "";

      // Import paths and library files are copied as raw inner text. The element is always
      // written, and is empty when the source element is absent.
      var ImpPathGroup = Config["imppath"];
      if (ImpPathGroup != null)
        Out = ImpPathGroup.InnerText;
      CreateElement(CreatedProject, PropGroup, "ImportPaths").InnerText = Out;

      Out = "";
      var LibFiles = Config["libfiles"];

      if (LibFiles != null)
        Out = LibFiles.InnerText;
      CreateElement(CreatedProject, PropGroup, "LibraryIncludes").InnerText = Out;
    }
    /// <summary>
    /// Reads a child element's text as a flag. "1" or "true" in any case gives true, and "0" or
    /// "false" gives false. Anything else gives DefaultValue, including a missing element or
    /// untrimmed text such as " 1 ".
    /// </summary>
    private static bool GetBoolElementVD(XmlElement Parent, string ElementName, bool DefaultValue = false)
    {
      var El = Parent[ElementName];
      if (El == null)
        return DefaultValue;

      if (El.InnerText == "1" || El.InnerText.ToLower() == "true")
        return true;

      if (El.InnerText == "0" || El.InnerText.ToLower() == "false")
        return false;

      return DefaultValue;
    }

    /// <summary>
    /// Declares exactly two configurations, Debug|x86 and Release|x86, matching the two conditioned
    /// property groups that WriteProject adds afterwards.
    /// </summary>
    private static void CreateConfigGroups(XmlDocument CreatedProject, XmlElement ProjectElement)
    {
      var ConfigGroup = CreateElement(CreatedProject, ProjectElement, "ItemGroup", "Label", "ProjectConfigurations");
      var Element = CreateElement(CreatedProject, ConfigGroup, "ProjectConfiguration", "Include", "Debug|x86");
      CreateElement(CreatedProject, Element, "Configuration").InnerText = "Debug";
      CreateElement(CreatedProject, Element, "Platform").InnerText = "x86";

      Element = CreateElement(CreatedProject, ConfigGroup, "ProjectConfiguration", "Include", "Release|x86");
      CreateElement(CreatedProject, Element, "Configuration").InnerText = "Release";
      CreateElement(CreatedProject, Element, "Platform").InnerText = "x86";
    }
    /// <summary>
    /// The DProject's ProjectGuid is reused when it parses; otherwise a new GUID is generated, so
    /// each import of a file without one gets a different GUID. Guid.ToString gives the lowercase
    /// hyphenated form, and the braces are added around it.
    /// </summary>
    private static void CreateGlobalProperties(XmlDocument CreatedProject, XmlDocument VDProject, XmlElement ProjectElement, string ProjectName)
    {
      Guid ProjectGUID = Guid.Empty;

      var GUIDEl = VDProject["DProject"]["ProjectGuid"];
      if (GUIDEl == null || !Guid.TryParse(GUIDEl.InnerText, out ProjectGUID))
        ProjectGUID = Guid.NewGuid();

      var PropGroup = CreateElement(CreatedProject, ProjectElement, "PropertyGroup", "Label", "Globals");
      CreateElement(CreatedProject, PropGroup, "ProjectGuid").InnerText = "{" + ProjectGUID.ToString() + "}";
      CreateElement(CreatedProject, PropGroup, "AssemblyName").InnerText = ProjectName;

      CreateElement(CreatedProject, PropGroup, "SchemaVersion").InnerText = "2.0";
      // The Condition attributes make these values defaults that apply only when no Configuration
      // or Platform is supplied.
      CreateElement(CreatedProject, PropGroup, "Configuration", "Condition", " '$(Configuration)' == '' ").InnerText = "Debug";
      CreateElement(CreatedProject, PropGroup, "Platform", "Condition", " '$(Platform)' == '' ").InnerText = "x86";
      CreateElement(CreatedProject, PropGroup, "GenerateDocumentation").InnerText = "True";
      CreateElement(CreatedProject, PropGroup, "OutputPath").InnerText = "bin\\$(Platform)\\$(Configuration)\\";
      // The lib flag is read from the first Config child only. ExportProject writes Debug first,
      // and both imported configurations share the resulting output type.
      var ConfigEl = VDProject["DProject"]["Config"];

      var IsLibrary = GetBoolElementVD(ConfigEl, "lib", false);
      CreateElement(CreatedProject, PropGroup, "BuildType").InnerText = IsLibrary ? "Library" : "Executable";
      CreateElement(CreatedProject, PropGroup, "OutputType").InnerText = IsLibrary ? "Lib" : "Exe";
    }
    /// <summary>
    /// For each File element with a path attribute, anywhere in the document since
    /// GetElementsByTagName searches all descendants, it copies VDProjectDirectory\path to
    /// ProjectDirectory\path, creating folders as needed, and adds a Compile item with that path.
    /// File elements without a path are skipped.
    /// </summary>
    private static void CreateFiles(XmlDocument Document, XmlDocument VDProject, XmlElement CompileGroup, string ProjectDirectory, string VDProjectDirectory)
    {
      bool ShowWarning = true;

      foreach (XmlElement File in VDProject.GetElementsByTagName("File"))
      {
        var FilePathAtt = File.Attributes["path"];

        if (FilePathAtt != null)
        {
          string FilePath = FilePathAtt.Value;
          string OutputPath = ProjectDirectory + "\\" + FilePath;

          // A path that resolves outside ProjectDirectory, such as "..\other\x.d", is skipped: it
          // is neither copied nor listed.
          if (!IsInsideFolder(ProjectDirectory, OutputPath))
            continue;

          var OutputFolder = System.IO.Path.GetDirectoryName(OutputPath);
          if (!Directory.Exists(OutputFolder))
            Directory.CreateDirectory(OutputFolder);

          // Only the first existing target raises the dialog. Later overwrites in the same call go
          // ahead without asking.
          if (ShowWarning && System.IO.File.Exists(OutputPath))
          {
            ShowOverwriteWarning(OutputPath);
            ShowWarning = false;
          }
          System.IO.File.Copy(VDProjectDirectory + "\\" + FilePath, OutputPath, true);
          var El = CreateElement(Document, CompileGroup, "Compile", "Include", FilePath);
          CreateElement(Document, El, "SubType").InnerText = "Code";
        }
      }
    }
    /// <summary>
    /// Compares full paths ignoring case, with a separator forced onto the base. "C:\P" becomes
    /// "C:\P\", so "C:\Proj\a.d" does not count as inside it, and neither does "C:\P" itself.
    /// </summary>
    private static bool IsInsideFolder(string BaseFolder, string FilePath)
    {
      string BaseFull = System.IO.Path.GetFullPath(System.IO.Path.GetFullPath(BaseFolder).TrimEnd('\\', '/') + "\\");
      string FileFull = System.IO.Path.GetFullPath(FilePath);
      return FileFull.StartsWith(BaseFull, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The element is in the MSBuild namespace that the project element declares. The attribute is
    /// added only when AttributeName is not blank.
    /// </summary>
    private static XmlElement CreateElement(XmlDocument Document, XmlNode Parent, string ElementName, string AttributeName = null, string AttributeValue = null)
    {
      // AppendChild returns the appended node as XmlNode, hence the cast on return.
      var Element = Parent.AppendChild(Document.CreateElement(ElementName, MSBuildNamespace));

      if (!string.IsNullOrWhiteSpace(AttributeName))
      {
        var Att = Element.Attributes.Append(Document.CreateAttribute(AttributeName));
        Att.Value = AttributeValue;
      }

      return (XmlElement)Element;
    }

    /// <summary>
    /// Writes &lt;TargetDirectory&gt;\&lt;project name&gt;.visualdproj containing the ProjectGuid
    /// property (empty if unset), the Debug and Release Config elements, and then File elements
    /// added while the sources are copied. The WriteRaw calls insert line breaks and tabs by hand
    /// to lay the XML out line by line.
    /// </summary>
    public static void ExportProject(ProjectNode Project, string TargetDirectory)
    {
      OAProject ProjAutomate = Project.GetAutomationObject() as OAProject;

      if (!Directory.Exists(TargetDirectory))
        Directory.CreateDirectory(TargetDirectory);

      using (XmlTextWriter XMLWriter = new XmlTextWriter(TargetDirectory + "\\" + ProjAutomate.Name + ".visualdproj", null))
      {
        XMLWriter.WriteStartElement("DProject");

        XMLWriter.WriteRaw("\r\n\t");
        XMLWriter.WriteElementString("ProjectGuid", Project.GetProjectProperty("ProjectGuid", true) ?? "");

        XMLWriter.WriteRaw("\r\n\t");
        WriteConfig(Project, XMLWriter, "Debug");

        XMLWriter.WriteRaw("\r\n\t");
        WriteConfig(Project, XMLWriter, "Release");

        WriteFiles(Project, XMLWriter, TargetDirectory);

        XMLWriter.WriteRaw("\r\n");
        XMLWriter.WriteEndElement();
      }
    }

    /// <summary>
    /// The reverse of CreateConfigProperties: writes the configuration's properties as a DProject
    /// Config element, booleans as "1" or "0", with the lib flag that CreateGlobalProperties reads.
    /// </summary>
    private static void WriteConfig(ProjectNode Project, XmlTextWriter Writer, string ConfigName)
    {
      // Per-configuration values for ConfigName are read through this object.
      var Config = new VSDPConfig(Project, ConfigName);

      Writer.WriteStartElement("Config");
      Writer.WriteAttributeString("name", ConfigName);
      Writer.WriteRaw("\r\n\t\t");
      // lib comes from the project-wide BuildType, so both Config elements carry the same value.
      Writer.WriteElementString("lib", Project.GetProjectProperty("BuildType", true) == "Library" ? "1" : "0");
      Writer.WriteRaw("\r\n\t\t");
      Writer.WriteElementString("optimize", GetBoolConfigVD(Config, "OptimizeCode"));
      Writer.WriteRaw("\r\n\t\t");
      Writer.WriteElementString("useInline", GetBoolConfigVD(Config, "AllowInlining"));
      Writer.WriteRaw("\r\n\t\t");
      Writer.WriteElementString("noboundscheck", GetBoolConfigVD(Config, "RemoveBoundaryChecks"));
      Writer.WriteRaw("\r\n\t\t");
      Writer.WriteElementString("vtls", GetBoolConfigVD(Config, "DisplayThreadLocal"));
      Writer.WriteRaw("\r\n\t\t");
      Writer.WriteElementString("useUnitTests", GetBoolConfigVD(Config, "CompileUnitTests"));
      Writer.WriteRaw("\r\n\t\t");
      Writer.WriteElementString("imppath", Config.GetConfigurationProperty("ImportPaths", true) ?? "");
      Writer.WriteRaw("\r\n\t\t");
      Writer.WriteElementString("libfiles", Config.GetConfigurationProperty("LibraryIncludes", true) ?? "");
      Writer.WriteRaw("\r\n\t");
      Writer.WriteEndElement();
    }

    /// <summary>
    /// "1" when the configuration property reads as true, otherwise "0", the form GetBoolElementVD
    /// reads back.
    /// </summary>
    private static string GetBoolConfigVD(ProjectConfig Config, string PropertyName)
    {
      bool Value;
      // For example, "True" or "true" gives "1", while null, an empty string or "yes" gives "0",
      // because TryParse fails on them.
      return bool.TryParse(Config.GetConfigurationProperty(PropertyName, true), out Value) && Value ? "1" : "0";
    }

    /// <summary>
    /// Walks the automation file list and keeps items that map to exactly one file and whose
    /// BuildAction is "compile" in any case. Each kept item is copied into ProjectFolder under its
    /// relative name, and a File element with that name is written.
    /// </summary>
    private static void WriteFiles(ProjectNode Project, XmlTextWriter Writer, string ProjectFolder)
    {
      OAProject ProjAutomate = Project.GetAutomationObject() as OAProject;
      bool ShowWarning = true;
      ProjectFolder = System.IO.Path.GetFullPath(ProjectFolder);
      var SourceDir = System.IO.Path.GetFullPath(Project.ProjectFolder);
      var Files = ProjAutomate.GetFiles();

      foreach (EnvDTE.ProjectItem Item in Files)
      {
        if (Item.FileCount != 1 || Item.Properties == null)
          continue;

        Property p = Item.Properties.Item("BuildAction");
        if (p == null || p.Value == null || p.Value.ToString().ToLower() != "compile")
          continue;

        Writer.WriteRaw("\r\n\t");

        // EnvDTE's FileNames is indexed from 1, so [1] is the item's only file.
        string FileName = Item.FileNames[1];
        // A rooted name is made relative by cutting SourceDir's length and any leading separators.
        // For example, "C:\P\src\a.d" with SourceDir "C:\P" gives "src\a.d". A file outside
        // SourceDir, such as a linked one, keeps its name only and is exported beside the project.
        if (Path.IsPathRooted(FileName))
        {
          FileName = System.IO.Path.GetFullPath(FileName);
          FileName = IsInsideFolder(SourceDir, FileName) ? FileName.Substring(SourceDir.Length) : Path.GetFileName(FileName);
          while (FileName.StartsWith("/") || FileName.StartsWith("\\"))
            FileName = FileName.Substring(1);
        }

        // Path.Combine returns the second path unchanged when it is rooted. Rooted names are
        // therefore copied from where they are, and relative ones from the project folder.
        string SourceFile = Path.Combine(Project.ProjectFolder, Item.FileNames[1]);
        string TargetFile = System.IO.Path.GetFullPath(ProjectFolder + "\\" + FileName);

        var TargetFolder = System.IO.Path.GetDirectoryName(TargetFile);
        if (!Directory.Exists(TargetFolder))
          Directory.CreateDirectory(TargetFolder);

        // As in CreateFiles, only the first existing target prompts, and later ones are
        // overwritten silently.
        if (ShowWarning && File.Exists(TargetFile))
        {
          ShowOverwriteWarning(TargetFile);
          ShowWarning = false;
        }

        File.Copy(SourceFile, TargetFile, true);

        Writer.WriteStartElement("File");
        Writer.WriteAttributeString("path", FileName);
        Writer.WriteEndElement();
      }
    }

    /// <summary>
    /// The box offers only OK, so the copy that follows always proceeds once it is closed.
    /// </summary>
    private static void ShowOverwriteWarning(string TargetFilePath)
    {
      VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, "WARNING: The file at '" + TargetFilePath + "' already exists and will be overwritten once okay is pressed. This message will not be displayed again for this project.", "Overwrite Warning",
                OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
    }
  }
}
