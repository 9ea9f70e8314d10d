// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): images from pack or file paths.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.Base.Config
{
    public static class ImageConvert
    {
        /// <summary>Loads the image (e.g. an .ico) at the pack or file URI; null when it cannot be read.</summary>
        public static ImageSource PathToBitmapFrame(string path)
        {
            try
            {
                return BitmapFrame.Create(new Uri(path, UriKind.RelativeOrAbsolute));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
