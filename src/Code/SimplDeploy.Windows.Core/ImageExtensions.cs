/*
 * Turns an image into Base64 text of its PNG encoding, whatever format the image was loaded from;
 * a null image gives null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace SimplDeploy.Windows.Drawing
{
    public static class ImageExtensions
    {
        public static string ImageToBase64(this Image image)
        {
            if (image == null) return null;
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
