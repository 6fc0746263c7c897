using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SharedLibrary
{
    public static class ImageManipulation
    {
        /// <summary>
        /// Fits the image inside 720×480 keeping its aspect ratio. If it already fits, the same
        /// instance is returned, so disposing the result disposes the input. Otherwise the caller
        /// owns a new bitmap. Returns null off Windows.
        /// </summary>
        public static System.Drawing.Bitmap ResizeBitmapToSD(Bitmap originalBitmap)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                int originalWidth = originalBitmap.Width;
                int originalHeight = originalBitmap.Height;
                int maxWidth = 720;
                int maxHeight = 480;

                // Check if resizing is necessary
                if (originalWidth <= maxWidth && originalHeight <= maxHeight)
                {
                    return originalBitmap;
                }

                // Calculate the aspect ratio of the original bitmap and the target dimensions
                float aspectRatio = (float)originalWidth / originalHeight;
                float targetAspectRatio = (float)maxWidth / maxHeight;

                // Calculate the new dimensions while maintaining the aspect ratio
                int newWidth, newHeight;
                // For example, 1920×1080 has ratio 1.78, above 1.5, so it becomes 720 wide and
                // 1080 / 1920 × 720 = 405 high. Casting to int truncates.
                if (aspectRatio > targetAspectRatio)
                {
                    // Original image is wider than the target, constrain by width
                    newWidth = maxWidth;
                    newHeight = (int)((float)originalHeight / originalWidth * maxWidth);
                }
                else
                {
                    // Original image is taller than the target, constrain by height
                    newWidth = (int)((float)originalWidth / originalHeight * maxHeight);
                    newHeight = maxHeight;
                }

                // Create a new bitmap with the constrained dimensions
                Bitmap resizedBitmap = new(newWidth, newHeight);

                // Draw the original bitmap onto the resized bitmap
                using (Graphics g = Graphics.FromImage(resizedBitmap))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(originalBitmap, 0, 0, newWidth, newHeight);
                }

                return resizedBitmap;
            }
            return null;
        }

        /// <summary>
        /// Follows the same rules as the SD variant, with a 1920×1080 box.
        /// </summary>
        public static System.Drawing.Bitmap ResizeBitmapTo1080p(Bitmap originalBitmap)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                int originalWidth = originalBitmap.Width;
                int originalHeight = originalBitmap.Height;
                int maxWidth = 1920;
                int maxHeight = 1080;

                // Check if resizing is necessary
                if (originalWidth <= maxWidth && originalHeight <= maxHeight)
                {
                    return originalBitmap;
                }

                // Calculate the aspect ratio of the original bitmap and the target dimensions
                float aspectRatio = (float)originalWidth / originalHeight;
                float targetAspectRatio = (float)maxWidth / maxHeight;

                // Calculate the new dimensions while maintaining the aspect ratio
                int newWidth, newHeight;
                // For example, 2560×1600 has ratio 1.6, not above 1.78, so it becomes 1080 high
                // and 2560 / 1600 × 1080 = 1728 wide.
                if (aspectRatio > targetAspectRatio)
                {
                    // Original image is wider than the target, constrain by width
                    newWidth = maxWidth;
                    newHeight = (int)((float)originalHeight / originalWidth * maxWidth);
                }
                else
                {
                    // Original image is taller than the target, constrain by height
                    newWidth = (int)((float)originalWidth / originalHeight * maxHeight);
                    newHeight = maxHeight;
                }

                // Create a new bitmap with the constrained dimensions
                Bitmap resizedBitmap = new(newWidth, newHeight);

                // Draw the original bitmap onto the resized bitmap
                using (Graphics g = Graphics.FromImage(resizedBitmap))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(originalBitmap, 0, 0, newWidth, newHeight);
                }

                return resizedBitmap;
            }
            return null;
        }

        /// <summary>
        /// quality is the JPEG encoder quality from 0 to 100, where higher means less compression.
        /// Off Windows an empty array is returned.
        /// </summary>
        public static byte[] ConvertBitmapToJpegBytes(Bitmap bitmap, long quality)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ImageCodecInfo imageCodec = GetEncoder(ImageFormat.Jpeg);

                EncoderParameters encoderParams = new(1);
                encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);

                using MemoryStream stream = new();
                bitmap.Save(stream, imageCodec, encoderParams);

                return stream.ToArray();
            }
            else return [];
        }

        /// <summary>
        /// Matches on the format GUID. Returns null off Windows or when no codec has that format.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
                {
                    if (codec.FormatID == format.Guid)
                    {
                        return codec;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// PNG keeps every pixel exactly. Off Windows the result is empty.
        /// </summary>
        public static byte[] ConvertBitmapToBytes(Bitmap bitmap)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                byte[] byteArray;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Save the bitmap to the memory stream in a specific format (e.g., PNG)
                    bitmap.Save(memoryStream, ImageFormat.Png);

                    // Convert the memory stream to a byte array
                    byteArray = memoryStream.ToArray();
                }

                return byteArray;
            }
            return [];
        }

        public static Bitmap ConvertBytesToBitmap(byte[] byteArray)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (MemoryStream memoryStream = new MemoryStream(byteArray))
                {
                    // An image from FromStream needs its stream to stay open, so it is copied into
                    // a new Bitmap before the stream is disposed. Invalid bytes throw, and off
                    // Windows the result is null.
                    using Image image = Image.FromStream(memoryStream);
                    Bitmap bitmap = new(image);
                    return bitmap;
                }
            }
            return null;
        }

    }
}
