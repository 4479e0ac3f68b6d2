// Stand-in for Microsoft.VisualStudio.Project.Utilities (the project framework's helpers): the
// image list of a node bitmap, a strip of 16x16 images side by side.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.VisualStudio.Project
{
    public static class Utilities
    {
        public static ImageList GetImageList(Stream ImageStream)
        {
            var List = new ImageList();
            List.ImageSize = new Size(16, 16);
            List.Images.AddStrip(new Bitmap(ImageStream));
            return List;
        }
    }
}
