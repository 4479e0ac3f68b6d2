/*
 * MEF exports that register an editor content type named "VSDP", derived from "code", and map the
 * .d extension to it. The editor reads only the attributes, so the exported properties are never
 * assigned.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using VSDP.Common;

namespace Calvenex.VSDP
{
  public static class ContentTypeDefinitions
  {
    /// <summary>
    /// A single constant names the content type in the definition and in both extension mappings,
    /// so renaming it changes all three together.
    /// </summary>
    public const string ContentType = "VSDP";

    [Export(typeof(ContentTypeDefinition))]
    [Name(ContentType)]
    [BaseDefinition("code")]
    public static ContentTypeDefinition VSDPContentType { get; set; }

    [Export(typeof(FileExtensionToContentTypeDefinition))]
    [ContentType(ContentType)]
    [FileExtension(".d")]
    public static FileExtensionToContentTypeDefinition VSDPFileExtension { get; set; }

    /// <summary>
    /// Maps .di files to the same content type, since the package registers .d and .di alike.
    /// </summary>
    [Export(typeof(FileExtensionToContentTypeDefinition))]
    [ContentType(ContentType)]
    [FileExtension(".di")]
    public static FileExtensionToContentTypeDefinition VSDPInterfaceFileExtension { get; set; }
  }
}
