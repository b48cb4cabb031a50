/*
 * Makes a width×height JPEG thumbnail by cropping the largest centered part of the source that has
 * the target aspect ratio, then scaling it with bicubic interpolation.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace DataRun
{
    public static class PictureCut
    {
        /// <summary>
        /// 生成缩略图：按宽高比从中间裁剪后缩放为 width*height 的 JPEG
        /// </summary>
        public static void MakeThumbnail(string originalImagePath, string thumbnailPath, int width, int height)
        {
            using (Image original = Image.FromFile(originalImagePath))
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                int cutWidth = original.Width;
                int cutHeight = original.Height;
                // A source wider than the target keeps its full height and has its width trimmed;
                // e.g. 1000×500 to 200×200 gives cutWidth 500*200/200 = 500, taken from x = 250.
                if ((double)original.Width / original.Height > (double)width / height)
                {
                    cutWidth = original.Height * width / height;
                }
                else
                {
                    cutHeight = original.Width * height / width;
                }
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The offsets are half the trimmed amount, rounded down, so the crop sits in the
                // middle.
                g.DrawImage(original, new Rectangle(0, 0, width, height),
                    new Rectangle((original.Width - cutWidth) / 2, (original.Height - cutHeight) / 2, cutWidth, cutHeight), GraphicsUnit.Pixel);
                bitmap.Save(thumbnailPath, ImageFormat.Jpeg);
            }
        }
    }
}
