// Stand-in for SkiaSharp.Views.Forms (not served by NuGet here): SKCanvasView paints for real on
// an SKSurface of its size and writes the picture as a PNG under LocalApplicationData/screen/,
// one file per canvas, so that what the app drew can be looked at.
using System;
using System.IO;
using System.Threading;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        static int count;
        readonly int number = Interlocked.Increment(ref count);

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        // As the platform's canvas does, a view laid out at a new size paints again.
        public SKCanvasView() => SizeChanged += (sender, e) => InvalidateSurface();

        public SKSize CanvasSize { get; private set; }

        /// <summary>Full path of the last PNG written; null before the first paint.</summary>
        public string ImageFile { get; private set; }

        public void InvalidateSurface()
        {
            // One view unit is one pixel: the laid-out size, else the requested size.
            int width = (int)(Width > 0 ? Width : WidthRequest);
            int height = (int)(Height > 0 ? Height : HeightRequest);
            if (width <= 0 || height <= 0)
                return;
            var info = new SKImageInfo(width, height);
            using (var surface = SKSurface.Create(info))
            {
                CanvasSize = new SKSize(width, height);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "screen");
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, $"canvas{number}.png");
                using (var image = surface.Snapshot())
                using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                using (var stream = File.Create(file))
                    png.SaveTo(stream);
                ImageFile = file;
            }
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color) =>
            new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }
}
