// Stand-in for Mono.Android's Android.Graphics (Bitmap, BitmapFactory, Matrix), doing the image work with SkiaSharp.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics
{
    public sealed class Bitmap : IDisposable
    {
        public enum CompressFormat { Png }

        SKBitmap _bitmap;
        internal Bitmap(SKBitmap bitmap) => _bitmap = bitmap;

        public int Width => _bitmap.Width;
        public int Height => _bitmap.Height;

        public void Recycle() { _bitmap?.Dispose(); _bitmap = null; }
        public void Dispose() => Recycle();

        // The part (x, y, width, height) of source transformed by m, moved so that its bounds start at 0, 0. As on
        // Android, the whole (immutable) source with an identity m is source itself, not a copy.
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            if (x == 0 && y == 0 && width == source.Width && height == source.Height && m.Value.IsIdentity)
                return source;
            var bounds = m.Value.MapRect(SKRect.Create(width, height));
            var result = new SKBitmap(new SKImageInfo((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height)));
            using (var canvas = new SKCanvas(result))
            using (var paint = new SKPaint { FilterQuality = filter ? SKFilterQuality.Medium : SKFilterQuality.None, IsAntialias = filter })
            {
                canvas.Clear(SKColors.Transparent);
                canvas.SetMatrix(m.Value.PostConcat(SKMatrix.CreateTranslation(-bounds.Left, -bounds.Top)));
                canvas.DrawBitmap(source._bitmap, SKRect.Create(x, y, width, height), SKRect.Create(width, height), paint);
            }
            return new Bitmap(result);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src._bitmap.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None));

        public bool Compress(CompressFormat format, int quality, Stream stream) =>
            _bitmap.Encode(stream, SKEncodedImageFormat.Png, quality);

        // Colours as ARGB ints (not premultiplied), row by row: pixel (x + c, y + r) goes to pixels[offset + r * stride + c].
        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            var colors = _bitmap.Pixels;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                    pixels[offset + r * stride + c] = (int)(uint)colors[(y + r) * Width + x + c];
        }
    }

    public static class BitmapFactory
    {
        // Null when the bytes are no picture, as on Android.
        public static Task<Bitmap> DecodeByteArrayAsync(byte[] data, int offset, int length) => Task.Run(() =>
        {
            var bitmap = SKBitmap.Decode(new MemoryStream(data, offset, length));
            return bitmap == null ? null : new Bitmap(bitmap);
        });
    }

    public sealed class Matrix
    {
        internal SKMatrix Value = SKMatrix.Identity;

        public bool PostRotate(float degrees)
        {
            Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees));
            return true;
        }
    }
}
