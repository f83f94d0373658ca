// Stand-in for MoviePlayerKit, the maker's renderer of Mimic captures: the members SaveCaptureBitmap calls.
// It draws the capture's original image (PNG data, base64, in the OriginalImage element) and saves it; the shapes
// of the capture are not rendered onto it, and a capture without an image saves nothing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.MoviePlayerKit
{
    public class ImageShape : IDisposable
    {
        private readonly XmlNode mImageNode;

        public ImageShape(XmlNode imageNode)
        {
            mImageNode = imageNode;
        }

        public bool IsBackground { get; set; }

        public Image Image { get; private set; }

        public void Init()
        {
            string data = mImageNode.InnerText.Trim();
            Image = data.Length == 0 ? null : Image.FromStream(new MemoryStream(Convert.FromBase64String(data)));
        }

        /// <summary>Saves the bitmap; a capture without an image has no bitmap to save, and says so.</summary>
        public void SaveBitmap(Bitmap bitmap, IUrl url, ImageFormat format)
        {
            if (Image == null)
                throw new InvalidOperationException("The capture has no image to save.");
            bitmap.Save(url.ToFileSystemPath(), format ?? ImageFormat.Png);
        }

        public void Dispose()
        {
            if (Image != null)
                Image.Dispose();
        }
    }

    public class BitmapPainter : IDisposable
    {
        private readonly ImageShape mShape;

        public BitmapPainter(object movie, object frame, object view, ImageShape shape)
        {
            mShape = shape;
        }

        /// <summary>A bitmap of the shape's image (1 by 1 for a capture without one).</summary>
        public Bitmap CreateBitmap()
        {
            if (mShape.Image == null)
                return new Bitmap(1, 1);
            Bitmap bitmap = new Bitmap(mShape.Image.Width, mShape.Image.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
                g.DrawImage(mShape.Image, 0, 0, mShape.Image.Width, mShape.Image.Height);
            return bitmap;
        }

        public void Dispose()
        {
        }
    }
}
