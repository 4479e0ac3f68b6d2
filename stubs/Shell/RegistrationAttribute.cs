// Stand-in for the shell's registration attributes (PackageRegistration, Provide*): the host reads
// from them the factories, templates, option pages and menus a package registers.
using System;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// Unlike the shell's RegistrationAttribute, this one has no Register or Unregister methods, so
    /// nothing here writes registry entries; the attributes only carry values to be read.
    /// </summary>
    public abstract class RegistrationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : RegistrationAttribute
    {
        public bool UseManagedResourcesOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InstalledProductRegistrationAttribute : RegistrationAttribute
    {
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
        }

        public int IconResourceID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideProjectFactoryAttribute : RegistrationAttribute
    {
        public ProvideProjectFactoryAttribute(Type factoryType, string name, string displayProjectFileExtensionsResourceID,
            string defaultProjectExtension, string possibleProjectExtensions, string projectTemplatesDirectory)
        {
            // The name, displayProjectFileExtensionsResourceID and possibleProjectExtensions
            // arguments are dropped in this stub; the shell's attribute keeps them for the
            // factory's registration.
            FactoryType = factoryType;
            DefaultProjectExtension = defaultProjectExtension;
            ProjectTemplatesDirectory = projectTemplatesDirectory;
        }

        public Type FactoryType { get; private set; }
        public string DefaultProjectExtension { get; private set; }
        public string ProjectTemplatesDirectory { get; private set; }
        public string LanguageVsTemplate { get; set; }
        public bool DisableOnlineTemplates { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideProjectItemAttribute : RegistrationAttribute
    {
        public ProvideProjectItemAttribute(Type projectFactoryType, string itemCategoryName, string templatesDir, int priority)
        {
            ProjectFactoryType = projectFactoryType;
            TemplatesDir = templatesDir;
        }

        public Type ProjectFactoryType { get; private set; }
        public string TemplatesDir { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideLanguageServiceAttribute : RegistrationAttribute
    {
        /// <summary>
        /// All three arguments are dropped in this stub, which keeps no language service GUID, name
        /// or resource id, unlike the shell's attribute.
        /// </summary>
        public ProvideLanguageServiceAttribute(object languageServiceGuid, string strLanguageName, int languageResourceID)
        {
        }

        public bool RequestStockColors { get; set; }
        public bool EnableAdvancedMembersOption { get; set; }
        public bool EnableCommenting { get; set; }
        public bool EnableFormatSelection { get; set; }
        public bool EnableLineNumbers { get; set; }
        public bool AutoOutlining { get; set; }
        public bool CodeSense { get; set; }
        public bool HideAdvancedMembersByDefault { get; set; }
        public bool MatchBraces { get; set; }
        public bool MatchBracesAtCaret { get; set; }
        public bool QuickInfo { get; set; }
        public bool ShowCompletion { get; set; }
        public bool ShowDropDownOptions { get; set; }
        public bool ShowMatchingBrace { get; set; }
        public bool ShowSmartIndent { get; set; }
        public bool SingleCodeWindowOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideLanguageExtensionAttribute : RegistrationAttribute
    {
        public ProvideLanguageExtensionAttribute(string languageService, string extension)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideEditorExtensionAttribute : RegistrationAttribute
    {
        public ProvideEditorExtensionAttribute(Type factoryType, string extension, int priority)
        {
            FactoryType = factoryType;
            Extension = extension;
            Priority = priority;
        }

        public Type FactoryType { get; private set; }
        public string Extension { get; private set; }
        public int Priority { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideEditorLogicalViewAttribute : RegistrationAttribute
    {
        public ProvideEditorLogicalViewAttribute(Type factoryType, string logicalViewGuid)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideObjectAttribute : RegistrationAttribute
    {
        public ProvideObjectAttribute(Type objectType)
        {
            ObjectType = objectType;
        }

        public Type ObjectType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideOptionPageAttribute : RegistrationAttribute
    {
        public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation)
        {
            PageType = pageType;
            CategoryName = categoryName;
            PageName = pageName;
        }

        public Type PageType { get; private set; }
        public string CategoryName { get; private set; }
        public string PageName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideMenuResourceAttribute : RegistrationAttribute
    {
        public ProvideMenuResourceAttribute(string resourceID, int version)
        {
            ResourceID = resourceID;
        }

        public string ResourceID { get; private set; }
    }
}
