/*
 * Loads every editor icon once, from the assembly's EditorResources, into a table keyed by
 * ImageNames value, and picks the icon for a parsed statement. GenerateImages runs in the static
 * initializer. For names other than keyword and import names, it loads five variants, one per
 * modifier, under the keys Value through Value+4, so GetImageForStatement can add a modifier
 * offset to a base name. A missing or non-bitmap resource throws during that initialization, so no
 * image can be read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using System.Windows.Interop;
using System.Windows.Media;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP.EditorExtensions
{
    public static class ImageManager
    {
        /// <summary>
        /// Order matters here: a modifier's index in this array is both the key offset of its image
        /// variant and the prefix of its resource name, so Public is offset 0.
        /// </summary>
        private static readonly Modifier[] ValidModifierImages = { Modifier.Public, Modifier.Protected, Modifier.Private, Modifier.Final, Modifier.Package };
        private static readonly Dictionary<int, ImageSource> Images = GenerateImages();

        public static ImageSource GetImage(ImageNames Name)
        {
            // For a name with modifier variants this returns the Public one, since its offset is
            // zero; a value with no loaded image throws KeyNotFoundException.
            return Images[(int)Name];
        }

        public static ImageSource GetImageForStatement(IStatement Statement)
        {
            if (Statement == null)
            {
                return null;
            }

            //Finds the first valid modifier of the statement
            int ValidModifierAddition = 0;
            // The first listed modifier the statement has wins, and having none leaves the Public
            // offset. A statement flagged both Protected and Private maps to Variable+1, and one
            // flagged only Private maps to Variable+2.
            for (int I = 0; I < ValidModifierImages.Length; I++)
            {
                if (Statement.Modifiers.ContainsFlag(ValidModifierImages[I]))
                {
                    ValidModifierAddition = I;
                    break;
                }
            }
            switch (Statement.StatementType)
            {
                case StatementType.Variable:
                    // Variables use the modifier offset from Variable, so the four values after it
                    // must be the Protected, Private, Final and Package variable images.
                    return Images[(int)ImageNames.Variable + ValidModifierAddition];
                case StatementType.Type:
                    // Type statements must be TypeDeclarationStatement instances, or this cast
                    // throws InvalidCastException.
                    ObjectDeclarationType DeclType = ((TypeDeclarationStatement)Statement).DeclarationType;
                    ImageNames Name;
                    switch (DeclType)
                    {
                        case ObjectDeclarationType.Class:
                            Name = ImageNames.Class;
                            break;
                        case ObjectDeclarationType.Enum:
                            Name = ImageNames.Enum;
                            break;
                        case ObjectDeclarationType.Interface:
                            Name = ImageNames.Interface;
                            break;
                        case ObjectDeclarationType.Struct:
                            Name = ImageNames.Struct;
                            break;
                        case ObjectDeclarationType.Union:
                            Name = ImageNames.Union;
                            break;
                        default:
                            throw new NotSupportedException("Invalid type declaration '" + DeclType + "'.");
                    }
                    return Images[(int)Name + ValidModifierAddition];
                case StatementType.Method:
                    if (Statement.Modifiers.ContainsFlag(Modifier.Override) || Statement.Modifiers.ContainsFlag(Modifier.Abstract))
                    {
                        return Images[(int)ImageNames.Method + ValidModifierAddition];
                    }
                    return Images[(int)ImageNames.Method + ValidModifierAddition];
                case StatementType.Import:
                    // SourceImport and DefinitionImport load only one image each, so no modifier
                    // offset is added.
                    if (((ImportStatement)Statement).ImportType != ImportType.Selective)
                    {
                        return Images[(int)ImageNames.SourceImport];
                    }
                    return Images[(int)ImageNames.DefinitionImport];
            }
            // Statement types not handled above get no icon.
            return null;
        }

        private static Dictionary<int, ImageSource> GenerateImages()
        {
            ResourceManager Resources = new ResourceManager("Calvenex.VSDP.EditorExtensions.EditorResources", typeof(ImageManager).Assembly);
            Dictionary<int, ImageSource> Images = new Dictionary<int, ImageSource>();
            Array Values = Enum.GetValues(typeof(ImageNames));
            foreach (object Value in Values)
            {
                string Name = Value.ToString();
                if (!Name.Contains("Keyword") && !Name.Contains("Import"))//Keywords and imports don't have modifier variations
                {
                    for (int I = 0; I < ValidModifierImages.Length; I++)
                    {
                        // Resource names join the modifier's name and the image name, such as
                        // PrivateClass for Class with index 2, stored at key Class+2. Enum values
                        // closer than five apart would collide here and make Add throw.
                        LoadImage(ValidModifierImages[I] + Name, (int)Value + I, Resources, Images);
                    }
                }
                else
                {
                    LoadImage(Name, (int)Value, Resources, Images);
                }
            }
            return Images;
        }

        private static void LoadImage(string ImageName, int ImageValue, ResourceManager Resources, Dictionary<int, ImageSource> Images)
        {
            object ResObject = Resources.GetObject(ImageName);
            Bitmap Bitmap = ResObject as Bitmap;
            if (Bitmap == null)
            {
                throw new ArgumentException("Did not find image for '" + ImageName + "' for completion source, or else it was not a Bitmap.");
            }
            // Magenta pixels are the transparency key of these bitmaps.
            Bitmap.MakeTransparent(System.Drawing.Color.Magenta);
            // The GDI bitmap is converted to a WPF ImageSource for the editor's UI.
            ImageSource Source = Imaging.CreateBitmapSourceFromHBitmap(Bitmap.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Add throws on a key already taken, so each key holds exactly one image.
            Images.Add(ImageValue, Source);
        }
    }
}
