/*
 * Holds the package's GUIDs twice: as constant strings, which attribute arguments require, and as
 * Guid values parsed from those strings.
 */
using System;

namespace Calvenex.VSDP
{
    static class GuidList
    {
        /// <summary>
        /// The strings are in the unbraced hyphenated form that the Guid constructor accepts.
        /// </summary>
        public const string guidVSDPPkgString = "9528D2D4-7C2F-429B-A55B-33A6C322DFFA";
        public const string guidVSDPFactoryString = "86D9DD12-F393-40CA-816E-7DF87B8D3DD3";
        public const string guidVSDPProjectString = "A62BB930-D70A-4C13-A80E-8C5650126DB8";
        public const string guidVSDPOAFileString = "61B8F266-631B-4673-B678-62592CE9F4DC";
        public const string guidVSDPLanguageString = "463AA135-B3E9-4C2E-ADDC-18EEB50EBB1C";
        public const string guidVSDPEditorFactoryString = "B314F6E6-9884-4F2F-9DBA-886BC49B7A4B";
        public const string guidVSDPMenusString = "320CF991-9FAD-46AB-93E7-6F323D34A072";

        /// <summary>
        /// Each Guid is parsed once, when the class is first used. A malformed string would surface
        /// there as a TypeInitializationException.
        /// </summary>
        public static readonly Guid guidVSDPPkg = new Guid(guidVSDPPkgString);
        public static readonly Guid guidVSDPFactory = new Guid(guidVSDPFactoryString);
        public static readonly Guid guidVSDPProject = new Guid(guidVSDPProjectString);
        public static readonly Guid guidVSDPOAFile = new Guid(guidVSDPOAFileString);
        public static readonly Guid guidVSDPLanguage = new Guid(guidVSDPLanguageString);
        public static readonly Guid guidVSDPMenus = new Guid(guidVSDPMenusString);
    };
}
