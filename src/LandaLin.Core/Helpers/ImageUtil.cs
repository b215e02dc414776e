using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace LandaLin.Core.Helpers
{
    /// <summary>
    /// Resizing and saving images (GDI+).
    /// </summary>
    public static class ImageUtil
    {
        /// <summary>
        /// Whether the stream holds a TIFF ("II*\0" or "MM\0*"); reads it from its start.
        /// </summary>
        public static bool IsTiff(Stream stream)
        {
            var header = new byte[4];
            stream.Position = 0;
            int read = stream.Read(header, 0, 4);
            stream.Position = 0;
            return read == 4 && ((header[0] == 'I' && header[1] == 'I' && header[2] == 42 && header[3] == 0)
                || (header[0] == 'M' && header[1] == 'M' && header[2] == 0 && header[3] == 42));
        }

        /// <summary>
        /// The size within maxDimension on its longer side, keeping the aspect; a smaller size is kept.
        /// </summary>
        public static Size LimitDimensions(Size original, int maxDimension)
        {
            int longer = Math.Max(original.Width, original.Height);
            if (longer <= maxDimension)
            {
                return original;
            }
            return new Size(Math.Max(1, original.Width * maxDimension / longer), Math.Max(1, original.Height * maxDimension / longer));
        }

        /// <summary>
        /// A copy of the image drawn at the size, with bicubic sampling when highQuality; keepProperties carries the
        /// source's metadata (EXIF) over.
        /// </summary>
        public static Image ResizeImage(Image source, Size size, bool highQuality, bool keepProperties)
        {
            var result = new Bitmap(size.Width, size.Height);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = highQuality ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
                graphics.SmoothingMode = highQuality ? SmoothingMode.HighQuality : SmoothingMode.Default;
                graphics.PixelOffsetMode = highQuality ? PixelOffsetMode.HighQuality : PixelOffsetMode.Default;
                graphics.DrawImage(source, new Rectangle(Point.Empty, size));
            }
            if (keepProperties)
            {
                foreach (PropertyItem property in source.PropertyItems)
                {
                    result.SetPropertyItem(property);
                }
            }
            return result;
        }

        /// <summary>
        /// Saves the image in the format, a JPEG at the quality (0-100); overwrite replaces an existing file.
        /// </summary>
        public static void SaveImage(Image image, string path, ImageFormat format, int jpegQuality, bool overwrite)
        {
            if (overwrite && File.Exists(path))
            {
                File.Delete(path);
            }
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid);
            if (codec == null || format.Guid != ImageFormat.Jpeg.Guid)
            {
                image.Save(path, codec == null ? ImageFormat.Jpeg : format);
                return;
            }
            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)jpegQuality);
                image.Save(path, codec, parameters);
            }
        }
    }
}
