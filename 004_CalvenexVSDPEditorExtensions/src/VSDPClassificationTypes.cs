/*
 * Names the VSDP classification types and registers each one with the editor through MEF, so that
 * classifiers and format definitions can find them by the same string. VSDPClassificationConstants
 * holds the strings. Classifications carries one exported ClassificationTypeDefinition property
 * per name, and the editor reads it through the Export and Name attributes.
 */
using System;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;

namespace Calvenex.VSDP.EditorExtensions
{
    /// <summary>
    /// Classification names; each must match the Name on its type definition and the
    /// ClassificationType on its format, or the colours never apply.
    /// </summary>
    public class VSDPClassificationConstants
    {
        /// <summary>
        /// The Name attributes below use these constants, so renaming a value here renames its
        /// registered type as well. Any format or classifier that spells the old string out will no
        /// longer match.
        /// </summary>
        public const string Comment = "VSDPComment";
        public const string Primitive = "VSDPPrimitive";
        public const string Class = "VSDPClass";
        public const string Struct = "VSDPStruct";
        public const string String = "VSDPString";
        public const string Keyword = "VSDPKeyword";
        public const string Unknown = "VSDPUnknown";
        public const string Attribute = "VSDPAttribute";
        public const string Task = "VSDPTask";
        public const string Interface = "VSDPInterface";
        public const string Alias = "VSDPAlias";
        public const string Enum = "VSDPEnum";
        public const string CreateDec = "VSDPCreateDec";
        public const string Number = "VSDPNumber";
        public const string UnknownSymbol = "VSDPUnknownSymbol";
        public const string UnreachableCode = "VSDPUnreachableCode";
    }

    /// <summary>
    /// MEF exports registering each classification type with the editor; the properties only anchor
    /// the attributes and are never set here.
    /// </summary>
    public class Classifications
    {
        #region Comment Type

        /// <summary>
        /// Format for comments.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Comment)]
        public static ClassificationTypeDefinition CommentClassification { get; set; }
        #endregion

        #region Primitive Type

        /// <summary>
        /// Every constant has exactly one export in this class. A new constant needs its own
        /// export, or the classification type registry will not find a type by that name.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Primitive)]
        public static ClassificationTypeDefinition PrimitiveClassification { get; set; }
        #endregion

        #region Class Type

        /// <summary>
        /// Class, Struct, Interface, Enum and Alias each get a separate type, so each kind of type
        /// name can have its own colour.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Class)]
        public static ClassificationTypeDefinition ClassClassification { get; set; }
        #endregion

        #region Struct Type

        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Struct)]
        public static ClassificationTypeDefinition StructClassification { get; set; }
        #endregion

        #region String Type

        /// <summary>
        /// Strings and numbers are separate types, so the two kinds of literal can be coloured
        /// apart.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.String)]
        public static ClassificationTypeDefinition StringClassification { get; set; }
        #endregion

        #region Attribute Type

        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Attribute)]
        public static ClassificationTypeDefinition AttributeClassification { get; set; }
        #endregion

        #region Keyword Type

        /// <summary>
        /// These exports work although internal, because MEF reads attributes on non-public members
        /// too.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Keyword)]
        internal static ClassificationTypeDefinition KeywordClassification { get; set; }
        #endregion

        #region Task Type

        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Task)]
        internal static ClassificationTypeDefinition TaskClassification { get; set; }
        #endregion

        #region Interface Type

        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Interface)]
        internal static ClassificationTypeDefinition InterfaceClassification { get; set; }
        #endregion

        #region Alias Type
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Alias)]
        internal static ClassificationTypeDefinition AliasClassification { get; set; }
        #endregion

        #region Enum Type
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Enum)]
        internal static ClassificationTypeDefinition EnumClassification { get; set; }
        #endregion

        #region Declaration Creation Type

        /// <summary>
        /// The region is titled Declaration Creation, but the registered name is VSDPCreateDec, and
        /// that is the name formats must use.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.CreateDec)]
        internal static ClassificationTypeDefinition CreateDecClassification { get; set; }
        #endregion

        #region Number

        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Number)]
        internal static ClassificationTypeDefinition NumberClassification { get; set; }
        #endregion

        #region Unknown Symbol

        /// <summary>
        /// UnknownSymbol and Unknown are distinct names, so a format for one does not colour spans
        /// of the other.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.UnknownSymbol)]
        internal static ClassificationTypeDefinition UnknownSymbolClassification { get; set; }
        #endregion

        #region Unknown Type

        /// <summary>
        /// Identifiers that name something other than a type or alias.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.Unknown)]
        internal static ClassificationTypeDefinition UnknownClassification { get; set; }
        #endregion

        #region Unreachable Code Type

        /// <summary>
        /// Unreachable code gets its own type so it can be coloured apart from normal code.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name(VSDPClassificationConstants.UnreachableCode)]
        internal static ClassificationTypeDefinition UnreachableCodeClassification { get; set; }
        #endregion
    }
}
