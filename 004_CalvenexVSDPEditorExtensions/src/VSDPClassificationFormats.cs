namespace Calvenex.VSDP.EditorExtensions
{
    #region Using Directives

    using System.ComponentModel.Composition;
    using System.Windows.Media;
    using Microsoft.VisualStudio.Text.Classification;
    using Microsoft.VisualStudio.Utilities;
    #endregion

    #region Type Classification Format Definition

    /// <summary>
    /// Defines an editor format for the VSDPStructClassifictionFormat type that has a purple foreground
    /// and is bold.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [BaseDefinition("User Types (Value types)")]
    [ClassificationType(ClassificationTypeNames = "VSDPStruct")]
    [Name("VSDPStructFormatDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPStructClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPStructClassifictionFormat"/> class.
        /// </summary>
        public VSDPStructClassifictionFormat()
        {
            // Alpha 255 makes the colour fully opaque, so the other three values give the struct
            // colour by themselves.
            this.ForegroundColor = Color.FromArgb(255, 90, 75, 173);
            this.IsBold = true;
            // The base definition above supplies any property left unset here, so only the colour,
            // the weight and the display name are overridden.
            this.DisplayName = "VSDP Struct"; //this human readable name shows up in the Fonts and Colors options dialog

        }
    }


    /// <summary>
    /// Numbers get only a new foreground colour, and every other property comes from the editor's
    /// "Number" format.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [BaseDefinition("Number")]
    [ClassificationType(ClassificationTypeNames = "VSDPNumber")]
    [Name("VSDPNumberFormatDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPNumberClassificationFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPNumberClassificationFormat"/> class.
        /// </summary>
        public VSDPNumberClassificationFormat()
        {
            // Only the colour is set, so numbers keep the weight and style of the base "Number"
            // format.
            this.ForegroundColor = Colors.DarkOrange;
            this.DisplayName = "VSDP Number"; //this human readable name shows up in the Fonts and Colors options dialog

        }
    }
    /// <summary>
    /// Enums build on the editor's enum format, and only the colour is changed.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [BaseDefinition("User Types (Enum)")]
    [ClassificationType(ClassificationTypeNames = "VSDPEnum")]
    [Name("VSDPEnumFormatDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPEnumClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPEnumClassifictionFormat"/> class.
        /// </summary>
        public VSDPEnumClassifictionFormat()
        {
            // Only the colour is overridden, so a user's font settings for the base format still
            // apply.
            this.ForegroundColor = System.Windows.Media.Colors.Olive;
            this.DisplayName = "VSDP Enum"; //this human readable name shows up in the Fonts and Colors options dialog

        }
    }

    /// <summary>
    /// Interfaces build on the editor's interface format, but they are drawn bold in light green.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "VSDPInterface")]
    [Name("VSDPInterfaceFormatDefinition")]
    [BaseDefinition("User Types (Interface)")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPInterfaceClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPInterfaceClassifictionFormat"/> class.
        /// </summary>
        public VSDPInterfaceClassifictionFormat()
        {
            // Light green can be hard to read on a light background, and the bold weight set next
            // makes it thicker.
            this.ForegroundColor = System.Windows.Media.Colors.LightGreen;
            this.IsBold = true;
            this.DisplayName = "VSDP Interface"; //this human readable name shows up in the Fonts and Colors options dialog

        }
    }


    /// <summary>
    /// Defines an editor format for the VSDPCommentClassifictionFormat type that has a green foreground.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [BaseDefinition("comment")]
    [ClassificationType(ClassificationTypeNames = "VSDPComment")]
    [Name("VSDPCommentFormatDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPCommentClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPCommentClassifictionFormat"/> class.
        /// </summary>
        public VSDPCommentClassifictionFormat()
        {
            // The base is the editor's "comment" format, and this replaces only its colour.
            this.ForegroundColor = System.Windows.Media.Colors.Green;
            this.DisplayName = "VSDP Comment";

        }
    }

    /// <summary>
    /// Defines an editor format for the VSDPPrimitiveClassifictionFormat type that has a royal blue
    /// foreground and is bold.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [BaseDefinition("keyword")]
    [ClassificationType(ClassificationTypeNames = "VSDPPrimitive")]
    [Name("VSDPPrimitiveFormatDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPPrimitiveClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPPrimitiveClassifictionFormat"/> class.
        /// </summary>
        public VSDPPrimitiveClassifictionFormat()
        {
            // This shares the "keyword" base with keywords and attributes, and the bold weight
            // keeps primitives apart from the plain blue keywords.
            this.ForegroundColor = System.Windows.Media.Colors.RoyalBlue;
            this.IsBold = true;
            this.DisplayName = "VSDP Primitive"; //this human readable name shows up in the Fonts and Colors options dialog

        }
    }

    /// <summary>
    /// Defines an editor format for the VSDPStringClassifictionFormat type that has a brown
    /// foreground.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [BaseDefinition("string")]
    [ClassificationType(ClassificationTypeNames = "VSDPString")]
    [Name("VSDPStringFormatDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPStringClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPStringClassifictionFormat"/> class.
        /// </summary>
        public VSDPStringClassifictionFormat()
        {
            // Only the foreground is set, so strings keep the background of the base "string"
            // format.
            this.ForegroundColor = System.Windows.Media.Colors.Brown;
            this.DisplayName = "VSDP String"; //this human readable name shows up in the Fonts and Colors options dialog

        }
    }

    /// <summary>
    /// Defines an editor format for the VSDPKeywordClassifictionFormat type that has a blue
    /// foreground.
    /// </summary>

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "VSDPKeyword")]
    [Name("VSDPKeyword")]
    [BaseDefinition("keyword")]
    [UserVisible(true)]
    [Order]
    internal sealed class VSDPKeywordClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPKeywordClassifictionFormat"/> class.
        /// </summary>
        public VSDPKeywordClassifictionFormat()
        {
            // Attributes use the same blue on the same base, so the two look the same unless a
            // user changes one in the options dialog.
            this.ForegroundColor = System.Windows.Media.Colors.Blue;
            this.DisplayName = "VSDP Keyword"; //this human readable name shows up in the Fonts and Colors options dialog

        }
    }

    /// <summary>
    /// Defines an editor format for the VSDPUnknownClassifictionFormat type that keeps the
    /// colors of its base definition.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "VSDPUnknown")]
    [Name("VSDPUnknownFormatDefinition")]
    [BaseDefinition("other")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPUnknownClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPUnknownClassifictionFormat"/> class.
        /// </summary>
        public VSDPUnknownClassifictionFormat()
        {
            // No colour is set here, so unknown elements look exactly like the editor's "other"
            // format until a user changes them.
            this.DisplayName = "VSDP Unknown"; //this human readable name shows up in the Fonts and Colors options dialog

        }
    }


    /// <summary>
    /// Defines an editor format for the VSDPAttributeClassifictionFormat type that has a blue
    /// foreground.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "VSDPAttribute")]
    [Name("VSDPAttributeFormatDefinition")]
    [BaseDefinition("keyword")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPAttributeClassifictionFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPAttributeClassifictionFormat"/> class.
        /// </summary>
        public VSDPAttributeClassifictionFormat()
        {
            // The colour and the base match the keyword format, and the separate display name
            // still lets a user change attributes on their own.
            this.DisplayName = "VSDP Attribute"; //this human readable name shows up in the Fonts and Colors options dialog

            this.ForegroundColor = System.Windows.Media.Colors.Blue;
        }
    }


    /// <summary>
    /// There is no base definition, so every look comes from the properties set in the constructor.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "VSDPTask")]
    [Name("VSDPTaskFormatDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPTaskClassificationFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPTaskClassificationFormat"/> class.
        /// </summary>
        public VSDPTaskClassificationFormat()
        {
            // The colours, weight and slant together make task markers stand out from all the
            // other VSDP formats.
            this.DisplayName = "VSDP Task"; //this human readable name shows up in the Fonts and Colors options dialog
            this.ForegroundColor = Colors.Crimson;
            // A background colour is set as well, so task text stands out even inside comments or
            // strings.
            this.BackgroundColor = Colors.LightGray;
            this.IsBold = true;
            this.IsItalic = true;
        }
    }

    /// <summary>
    /// Unreachable code has no base definition and no foreground colour, so it keeps the colour of
    /// whatever other classification covers the same text.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "VSDPUnreachableCode")]
    [Name("VSDPUnreachableCodeDefinition")]
    [UserVisible(true)]
    [Order]
    public sealed class VSDPUnreachableCodeClassificationFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDPUnreachableCodeClassificationFormat"/> class.
        /// </summary>
        public VSDPUnreachableCodeClassificationFormat()
        {
            this.DisplayName = "VSDP Unreachable Code"; //this human readable name shows up in the Fonts and Colors options dialog
            // BackgroundBrush is used here instead of BackgroundColor, so a brush sets the silver
            // shading behind the text.
            this.BackgroundBrush = Brushes.Silver;
        }
    }

    #endregion //Format Definition
}
