// Stand-in for MoviePlayerKit, the renderer of Mimic captures: the members SaveCaptureBitmap calls.
using System;
using System.Drawing;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.MoviePlayerKit
{
    public class ImageShape : IDisposable
    {
        public ImageShape(XmlNode imageNode) { }
        public bool IsBackground { get; set; }
        public void Init() { throw new NotImplementedException(); }
        public void SaveBitmap(Bitmap bitmap, IUrl url, object format) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public class BitmapPainter : IDisposable
    {
        public BitmapPainter(object a, object b, object c, ImageShape shape) { }
        public Bitmap CreateBitmap() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
