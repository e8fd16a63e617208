// PredictionFrame (no page uses it) on a page as a caller would place it, the app run in this process.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garvorio.Controls;
using Garvorio.Services;
using Garvorio.ViewModels;
using GarvorioServer;
using Plugin.Media.Abstractions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static System.Environment;
using Model = Garvorio.Models.Model;

namespace Garvorio.Tests
{
    /// <summary>
    /// Classes in the "in-process app" collection never run in parallel with each other, and this
    /// one hosts the platform and the app inside the test process.
    /// </summary>
    [Collection("in-process app")]
    public sealed class PredictionFrameTests : IClassFixture<PredictionFrameTests.Phone>
    {
        // The platform is process-wide: the app starts once, as the launcher starts it, demo logged in.
        public sealed class Phone : IDisposable
        {
            /// <summary>
            /// The fixture's own server on a free port, shared by every test in the class.
            /// </summary>
            public readonly Server Server = Server.Start(Device.FreePort());
            public readonly string Home = Device.NewHome();

            public Phone()
            {
                // HOME points at a fresh directory and the XDG variables are cleared, so the .NET
                // special folders resolve under it; GetFolderPath with Create makes them exist.
                SetEnvironmentVariable("HOME", Home);
                foreach (var variable in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DOCUMENTS_DIR", "XDG_PICTURES_DIR" })
                    SetEnvironmentVariable(variable, null);
                foreach (var f in new[] { SpecialFolder.LocalApplicationData, SpecialFolder.MyDocuments, SpecialFolder.MyPictures })
                    GetFolderPath(f, SpecialFolderOption.Create);
                // Sets the API base URL variable to this fixture's server.
                SetEnvironmentVariable("GARVORIO_API_URL", $"http://127.0.0.1:{Server.Port}/api/v1");
                // The saved username, apikey and user id let the app start past login as demo.
                Xamarin.Essentials.Preferences.Set("username", "demo");
                Xamarin.Essentials.Preferences.Set("apikey", "demo-apikey");
                Xamarin.Essentials.Preferences.Set("userid", "u1");
                var context = Android.App.Application.Context;
                // Starts the splash activity on the UI thread; Invoke returns a value, hence the
                // 0.
                UiThread.Current.Invoke(() => { context.StartActivity(new Android.Content.Intent(context, typeof(Garvorio.Droid.SplashActivity))); return 0; });
                // Returns only after the model list has loaded, so tests begin with the app
                // running.
                Device.Until(() => TextScreen.Render().Contains("Colour Detector"));
            }

            /// <summary>
            /// Only the server is stopped; the home directory stays.
            /// </summary>
            public void Dispose() => Server.Stop();
        }

        readonly Phone phone;
        /// <summary>
        /// xunit passes in the one Phone fixture created for the whole class.
        /// </summary>
        public PredictionFrameTests(Phone phone) => this.phone = phone;

        // A white 100x100 picture with the rectangles given.
        string Picture(params (SKColor colour, SKRect rect)[] rects) => Device.Picture(phone.Home, 100, 100, rects);

        /// <summary>
        /// Fetches all models over REST and wraps the one with the given id in a page view model;
        /// Single throws if it is missing.
        /// </summary>
        static async Task<ModelDetailViewModel> Open(string id) =>
            new ModelDetailViewModel((await new RestService().GetAll<Model>("models")).Single(m => m.Id == id));

        // A page holding the frame pushed over the app; the canvas's picture once settled.
        static SKBitmap Show(ModelDetailViewModel vm)
        {
            // Builds the frame on the UI thread, bound to the view model's Detection and Colors
            // the way a page would bind them, and pushes it as a modal page.
            var frame = UiThread.Current.Invoke(() =>
            {
                var made = new PredictionFrame { ViewModel = vm, Detection = vm.Detection, Colors = vm.Colors };
                Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(new ContentPage { Content = made });
                return made;
            });
            // Waits for the UI to settle before reading the canvas's image file, which is also
            // read on the UI thread.
            UiThread.Current.WaitSettled();
            return SKBitmap.Decode(UiThread.Current.Invoke(() => frame.FindByName<SKCanvasView>("canvasView").ImageFile));
        }

        [Fact]
        public async Task DrawsEachBoxInItsLabelsColour()
        {
            var vm = await Open("m2");
            // A red 30-pixel square at (10,10) and a blue one at (60,55) on the 100x100 picture
            // give two boxes.
            await vm.Detect(new MediaFile(Picture((SKColors.Red, SKRect.Create(10, 10, 30, 30)), (SKColors.Blue, SKRect.Create(60, 55, 30, 30)))), false);
            var png = Show(vm);
            // Box coordinates are fractions, scaled here by the shorter side of the drawn PNG.
            var side = Math.Min(png.Width, png.Height);
            Assert.Equal(2, vm.Detection.Boxes.Count);
            foreach (var b in vm.Detection.Boxes)
            {
                // y is the box's middle row in pixels.
                var (r, y) = (b.Rectangle, (int)((b.Rectangle.YMin + b.Rectangle.YMax) / 2 * side));
                // Left edge in the label's colour, inside white.
                Assert.Equal(vm.Colors[b.Label].ToSKColor(), png.GetPixel((int)(r.XMin * side), y));
                Assert.Equal(SKColors.White, png.GetPixel((int)((r.XMin + r.XMax) / 2 * side), y));
            }
        }

        [Fact]
        public async Task ShowsAClassificationAndItsReportButtonOnceThereIsAPrediction()
        {
            var vm = await Open("m1");
            // A fresh inference with a png extension; its picture is saved under StorageName so
            // the frame has an image to show.
            vm.Inference = new Garvorio.Models.Inference { Id = Guid.NewGuid().ToString(), Extension = "png" };
            var red = Picture((SKColors.Red, SKRect.Create(0, 0, 100, 100)));
            await Garvorio.Utils.Utils.SaveFile(vm.Inference.StorageName, File.ReadAllBytes(red));
            Show(vm);
            // Before any prediction, no report button is on screen.
            Assert.DoesNotContain("This is wrong!", TextScreen.Render());

            // Infer runs on the UI thread, and the action button is shown as the page would show
            // it.
            await UiThread.Current.Invoke(async () =>
            {
                await vm.Infer(new MediaFile(red), false);
                vm.ActionBtnVisible = true; // as ModelDetailPage does once Infer returns
            });
            UiThread.Current.WaitSettled();
            var screen = TextScreen.Render();
            // The label and the confidence each appear alone on a line.
            Assert.Matches(@"(?m)^\s*red$", screen);
            Assert.Matches($@"(?m)^\s*{Regex.Escape(vm.Confidence)}$", screen);

            // Finds the report button's number on the rendered screen and taps it; Execute must
            // return null.
            var wrong = Regex.Match(screen, @"\[(\d+)\] button This is wrong!").Groups[1].Value;
            Assert.Null(TextScreen.Execute("tap " + wrong));
            // Polls until the server marks this inference as reported, reading it under the lock.
            Device.Until(() => { lock (phone.Server.Data) return phone.Server.Data.Inferences.Single(i => i.Id == vm.Inference.Id).ErrorReported; });
        }

        // A detector before any detection: the frame shows the stored image.
        [Fact]
        public async Task OtherwiseShowsTheStoredImage()
        {
            var vm = await Open("m2");
            vm.Inference = new Garvorio.Models.Inference { Id = Guid.NewGuid().ToString(), Extension = "png" };
            // Red fills the left half and blue the right half, so sampling at a quarter and at
            // three quarters of the width lands one point in each.
            var picture = Picture((SKColors.Red, SKRect.Create(0, 0, 50, 100)), (SKColors.Blue, SKRect.Create(50, 0, 50, 100)));
            await Garvorio.Utils.Utils.SaveFile(vm.Inference.StorageName, File.ReadAllBytes(picture));
            var png = Show(vm);
            Assert.Equal((SKColors.Red, SKColors.Blue), (png.GetPixel(png.Width / 4, png.Height / 2), png.GetPixel(png.Width * 3 / 4, png.Height / 2)));
        }
    }
}
