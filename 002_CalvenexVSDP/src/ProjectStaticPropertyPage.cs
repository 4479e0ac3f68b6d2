using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using System.ComponentModel;
using Microsoft.VisualStudio.Shell.Interop;
using System.Diagnostics.CodeAnalysis;
using PackageUtils;
using VSDP.Common;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Calvenex.VSDP
{
	/// <summary>
	/// Project property page for settings that do not depend on the configuration. Its values are
	/// copied in by BindProperties and written back by ApplyChanges.
	/// </summary>
	[Guid("F39CCF47-0430-46F6-9C63-4631B17E8572")]
	[ComVisible(true)]
	public class ProjectStaticPropertyPage : SettingsPage
	{
		public ProjectStaticPropertyPage()
		{
			//create and set the name of the category as show in the property page combobox
			this.Name = "Configuration Independent Properties";
		}

		[Description("Indicates a list of commands to be run immediately before this project builds. Other projects may have already been built or be in the process of building.")]
		[DisplayName("Prebuild Commands")]
		[Category("Build")]
		public BuildCommand[] PreBuildCommands
		{
			get { return _PreBuildCommands; }
			set
			{
				// The equality check on arrays compares references, so assigning a new array with
				// the same contents still marks the page dirty.
				if (value == _PreBuildCommands)
					return;
				_PreBuildCommands = value;
				this.IsDirty = true;
			}
		}
		private BuildCommand[] _PreBuildCommands = new BuildCommand[0];

		[DisplayName("PostBuild Commands")]
		[Description("Indicates a list of commands to be run after this project builds. Other projects may have already been built or be in the process of building.")]
		[Category("Build")]
		public BuildCommand[] PostBuildCommands
		{
			get { return _PostBuildCommands; }
			set
			{
				if (value == _PostBuildCommands)
					return;
				_PostBuildCommands = value;
				this.IsDirty = true;
			}
		}
		private BuildCommand[] _PostBuildCommands = new BuildCommand[0];

		[Description("If set to true and this project is a library, it will not be built. Instead, any executables that use this library will build it's source files as part of the executable.")]
		[Category("Project")]
		[DisplayName("Skip Library Stage")]
		public bool SkipLibraryStage
		{
			get { return _SkipLibraryStage; }
			set
			{
				if (value == _SkipLibraryStage)
					return;
				_SkipLibraryStage = value;
				this.IsDirty = true;
			}
		}
		private bool _SkipLibraryStage = false;

		[Description("Boolean value indicating whether to generate documentation.")]
		[Category("Project")]
		[DisplayName("Generate Documentation")]
		public bool GenerateDocumentation
		{
			get { return _GenerateDocumentation; }
			set
			{
				if (value == _GenerateDocumentation)
					return;
				_GenerateDocumentation = value;
				this.IsDirty = true;
			}
		}
		private bool _GenerateDocumentation = false;

		[DisplayName("Default Imports")]
		[Description("The modules to import on any new file.")]
		[Category("Editor")]
		public string[] DefaultImports
		{
			get { return _DefaultImports; }
			set
			{
				if (value == _DefaultImports)
					return;
				_DefaultImports = value;
				IsDirty = true;
			}
		}
		private string[] _DefaultImports = new string[0];

		[DisplayName("Assembly Name")]
		[Description("The name of the outputted assembly.")]
		[Category("Project")]
		public string AssemblyName
		{
			get { 
				return _AssemblyName; 
			}
			set
			{
				if (value == _AssemblyName)
					return;
				_AssemblyName = value;
				IsDirty = true;
			}
		}
		/// <summary>
		/// This default only lasts until BindProperties overwrites it with the project property.
		/// </summary>
		private string _AssemblyName = "MyApplication";

		[DisplayName("Build Type")]
		[Category("Project")]
		[Description("The type of the project to make, such as a lib or exe file.")]
		public BuildType BuildType
		{
			get
			{
				return _BuildType;
			}
			set
			{
				if (value == _BuildType)
					return;
				_BuildType = value;
				IsDirty = true;
			}
		}
		private BuildType _BuildType = BuildType.Console;

		[Description("The path to the project file.")]
		[DisplayName("Project File")]
		[Category("Project")]
		public string ProjectFile { get { return ProjectMgr.ProjectFile; } }

		[DisplayName("Output Name")]
		[Description("The name of the built assembly, including extension.")]
		[Category("Project")]
		public string OutputName
		{
			get
			{
				// Each build type maps to an extension: Executable and Console give .exe. An
				// enum value not listed here throws.
				switch (BuildType)
				{
					case BuildType.DLL:
						return AssemblyName + ".dll";
					case BuildType.Executable:
					case BuildType.Console:
						return AssemblyName + ".exe";
					case BuildType.Library:
						return AssemblyName + ".lib";
					default:
						throw new NotSupportedException();
				}
			}
		}
		
		/// <summary>
		/// Returns the class name of the page as string.
		/// </summary>
		/// <returns>Class name.</returns>
		public override string GetClassName()
		{
			return this.GetType().FullName;
		}

		/// <summary>
		/// Gets a property out of the backing database. (GBP = Get Bool Property). Returns
		/// DefaultValue if not found.
		/// </summary>
		private bool GBP(string PropertyName, bool DefaultValue)
		{
			string Value = this.ProjectMgr.GetProjectProperty(PropertyName);
			bool RetVal;
			if (!Boolean.TryParse(Value, out RetVal))
				RetVal = DefaultValue;
			return RetVal;
		}

		/// <summary>
		/// Called by the base class when it is time to read the properties and show 
		/// them in the page.
		/// </summary>
		protected override void BindProperties()
		{
			//assign the properties to your variables
			_AssemblyName = ProjectMgr.GetProjectProperty("AssemblyName", true);
			
			// A project without this property shows documentation generation as off, as the build
			// reads it.
			_GenerateDocumentation = GBP("GenerateDocumentation", false);
			_SkipLibraryStage = GBP("SkipLibraryStage", false);

			// Stored as one ';'-joined string, the same format ApplyChanges writes. An empty
			// string splits to a single empty entry.
			string Imports = ProjectMgr.GetProjectProperty("DefaultImports");
			if (Imports != null)
				_DefaultImports = Imports.Split(';');
			else
				_DefaultImports = new string[0];
			
			_PreBuildCommands = GetBuildCommand(ProjectMgr, "PreBuildCommands");
			_PostBuildCommands = GetBuildCommand(ProjectMgr, "PostBuildCommands");

			// An unknown or malformed value keeps the previous build type.
			string TypeRep = ProjectMgr.GetProjectProperty("BuildType", false);
			if (TypeRep != null && TypeRep.Length > 0)
			{
				try
				{
					_BuildType = (BuildType)Enum.Parse(typeof(BuildType), TypeRep);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The build commands stored in the project property CommName (the XML of the array, as
		/// ApplyChanges writes it); none when the property is missing or blank.
		/// </summary>
		internal static BuildCommand[] GetBuildCommand(ProjectNode Project, string CommName)
		{
			string Value = Project.GetProjectProperty(CommName);
			if (String.IsNullOrWhiteSpace(Value))
				return new BuildCommand[0];
			using (var Reader = new StringReader(Value))
				return (BuildCommand[])new XmlSerializer(typeof(BuildCommand[])).Deserialize(Reader);
		}

		private static string SetBuildCommand(BuildCommand[] Commands)
		{
			var Namespaces = new XmlSerializerNamespaces();
			Namespaces.Add("", "");
			using (var Writer = new StringWriter())
			{
				using (var Xml = XmlWriter.Create(Writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
					new XmlSerializer(typeof(BuildCommand[])).Serialize(Xml, Commands ?? new BuildCommand[0], Namespaces);
				return Writer.ToString();
			}
		}

		/// <summary>
		/// Called by the base class when it is time to persist the properties shown 
		/// in the page.
		/// </summary>
		/// <returns>Whether or not the properties could be persisted.</returns>
		protected override int ApplyChanges()
		{
			if (this.ProjectMgr == null)
				return VSConstants.E_INVALIDARG;

			// and call SetProjectProperty for each property that the user may have changed

			if (this.IsDirty)
			{
				// All properties are written together, not only the ones that changed.
				ProjectMgr.SetProjectProperty("AssemblyName", AssemblyName);
				ProjectMgr.SetProjectProperty("BuildType", BuildType.ToString());
				ProjectMgr.SetProjectProperty("GenerateDocumentation", GenerateDocumentation.ToString());
				ProjectMgr.SetProjectProperty("SkipLibraryStage", SkipLibraryStage.ToString());
				ProjectMgr.SetProjectProperty("DefaultImports", String.Join(";", DefaultImports));
				ProjectMgr.SetProjectProperty("PreBuildCommands", SetBuildCommand(PreBuildCommands));
				ProjectMgr.SetProjectProperty("PostBuildCommands", SetBuildCommand(PostBuildCommands));

				IsDirty = false;
			}
		
			return VSConstants.S_OK;
		}
	}
}
