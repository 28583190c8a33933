using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace Peldenor.Core.ViewModels.Wpf.Media
{
    /// <summary>
    /// Bridges Windows Forms images to WPF.
    /// </summary>
    public static class BitmapImageExtensions
    {
        /// <summary>
        /// Initializes a new bitmap with a PNG copy of the image.
        /// </summary>
        public static void InitFromImage(this BitmapImage bitmap, System.Drawing.Image image)
        {
            var stream = new MemoryStream();
            image.Save(stream, ImageFormat.Png);
            stream.Position = 0;

            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
    }
}
