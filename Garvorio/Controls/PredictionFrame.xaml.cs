/*
 * A PancakeView control that paints a model's prediction result onto a SkiaSharp canvas. When the
 * view model reports a detection model with its detection view shown, it draws one coloured,
 * labelled rectangle per detected box; otherwise it decodes the current inference's stored image
 * and stretches it over the whole canvas. The host must set ViewModel, Detection and Colors before
 * the first paint, because paintImage reads all three. A canvas size change requests a repaint,
 * and the box scale is cached in fields between paints so it is recomputed only when the square
 * drawing size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Garvorio.ViewModels;
using Garvorio.Models;
using Garvorio.Utils;
using Xamarin.Forms.Xaml;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace Garvorio.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PredictionFrame : Xamarin.Forms.PancakeView.PancakeView
    {
        ModelDetailViewModel viewModel;
        /// <summary>
        /// Raising OnPropertyChanged lets XAML bindings on this control follow a newly assigned
        /// view model.
        /// </summary>
        public ModelDetailViewModel ViewModel
        {
            get { return viewModel; }
            set
            {
                viewModel = value;
                OnPropertyChanged();
            }
        }
        public Detection Detection { get; set; }
        /// <summary>
        /// Keyed by box label; every label in Detection.Boxes must be a key, or the indexer in
        /// paintImage throws.
        /// </summary>
        public Dictionary<string, Color> Colors { get; set; }

        /// <summary>
        /// Cached canvas pixels per model-input pixel, kept with detectionCanvasSize so the
        /// division in paintImage runs only when the square size changes; both start at 0, so any
        /// non-zero first size triggers it.
        /// </summary>
        float detectionScale = 0;
        int detectionCanvasSize = 0;

        public PredictionFrame()
        {
            InitializeComponent();
        }

        void CanvasView_SizeChanged(System.Object sender, System.EventArgs e)
        {
            // Invalidating makes SkiaSharp raise the paint event again, so the drawing follows the
            // new size.
            canvasView.InvalidateSurface();
        }

        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            canvas.Clear();
            paintImage(info, canvas);
        }

        void paintImage(SKImageInfo info, SKCanvas canvas)
        {
            // ShowDetectionView is the inverse of ShowCachedImage, so boxes are drawn only after
            // Detect has set ShowCachedImage to false.
            if (ViewModel.IsDetection && ViewModel.ShowDetectionView)
            {
                canvas.Clear(SKColor.Parse("#FFFFFF"));
                // The drawing area is a square on the shorter canvas side, e.g. a 1080 by 1920
                // canvas gives 1080.
                int size = Math.Min(info.Width, info.Height);
                canvas.DrawColor(new SKColor(0xff, 0xff, 0xff));
                var cropInfo = new SKImageInfo(size,
                                                size,
                                                info.ColorType,
                                                info.AlphaType,
                                                info.ColorSpace);
                float imageWidth = ViewModel.Model.TFInputWidth;
                float imageHeight = ViewModel.Model.TFInputHeight;
                if(ViewModel.Model.TFInput != null)
                {
                    // Entries 1 and 2 override the model's stored input size only when TFInput has
                    // more than two entries, e.g. [1, 416, 416, 3] gives width 416 and height 416.
                    if(ViewModel.Model.TFInput.Count > 2)
                    {
                        imageWidth = ViewModel.Model.TFInput[1];
                        imageHeight = ViewModel.Model.TFInput[2];
                    }
                }
                if (detectionCanvasSize != size)
                    detectionScale = size / imageWidth;
                detectionCanvasSize = size;

                foreach (var prediction in Detection.Boxes)
                {
                    // Box coordinates are fractions of the image, turned into model-input pixels.
                    float x = (float)prediction.Rectangle.XMin * imageWidth * detectionScale;
                    float y = (float)prediction.Rectangle.YMin * imageHeight * detectionScale;
                    float width = (float)(prediction.Rectangle.XMax - prediction.Rectangle.XMin) * imageWidth * detectionScale;
                    float height = (float)(prediction.Rectangle.YMax - prediction.Rectangle.YMin) * imageHeight * detectionScale;
                    Color formsColor = Colors[prediction.Label];
                    var strokePaint = new SKPaint
                    {
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = 10,
                        Color = SKColor.Parse(formsColor.Luminosity < 0.3 ? formsColor.WithLuminosity(0.4 + formsColor.Luminosity).ToHex() : formsColor.ToHex())
                    };
                    var brush = new SKPaint
                    {
                        TextSize = 50.0f,
                        FakeBoldText = true,
                        Color = SKColor.Parse(formsColor.Luminosity < 0.3 ? formsColor.WithLuminosity(0.4 + formsColor.Luminosity).ToHex() : formsColor.ToHex())
                    };
                    // SKRect takes left, top, right and bottom, hence the width and height are
                    // added to the corner.
                    SKRect rectangle = new SKRect(x, y, width + x, height + y);
                    // DrawText places the text baseline at this point, so the label sits just
                    // above and 7 pixels right of the box's top-left corner.
                    SKPoint point = new SKPoint(x + 7, y - 7);
                    canvas.DrawRect(rectangle, strokePaint);
                    canvas.DrawText(prediction.Label, point, brush);
                    // The two paints are created and disposed for every box.
                    strokePaint.Dispose();
                    brush.Dispose();

                }
                }
            else
            {
                // Read before the paint callback returns, while the canvas is still valid.
                var stream = ViewModel.Inference.StorageImage().Result;
                // With no stored image the canvas stays as cleared by the paint handler.
                if (stream != null)
                {
                    // Rewinding lets the decoder read the image from its start whatever position
                    // the stream was left at.
                    stream.Position = 0;
                    using (stream)
                    using (SKBitmap bitmap = SKBitmap.Decode(stream))
                        canvas.DrawBitmap(bitmap, new SKRect(0, 0, info.Width, info.Height));
                }

            }

        }

        private async void ReportWrongPredictionBtn_OnClicked(object sender, EventArgs e)
        {
            // Marks the current inference as wrong and sends it to the server through the view
            // model.
            await ViewModel.ReportWrongPrediction();
        }
    }
}
