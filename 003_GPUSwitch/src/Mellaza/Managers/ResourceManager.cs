/*
 * Converts a GDI+ bitmap into a WPF BitmapImage by re-encoding it as PNG in memory, with pure
 * green treated as transparent.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Drawing;

namespace Mellaza.Managers
{
    class ResourceManager
    {
        public static BitmapImage GetBitmapImage(Bitmap bmp)
        {
            try
            {
                // This changes the caller's bitmap itself. PNG is used because it keeps the alpha
                // channel.
                bmp.MakeTransparent(System.Drawing.Color.FromArgb(0, 255, 0));
                MemoryStream memoryStream = new MemoryStream();
                bmp.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                // Save leaves the stream at its end, and BitmapImage reads from the current
                // position, so the stream is rewound first.
                memoryStream.Position = 0;

                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memoryStream;
                bitmapimage.EndInit();
                return bitmapimage;
            }
            catch (Exception Ex)
            {
                LogManager.LogException("ResourceManager.GetBitmapImage", Ex);
            }
            return null;
        }
    } 
}
