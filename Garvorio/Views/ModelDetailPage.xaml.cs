/*
 * Drives a model's detail page: the constructor reads the model's install state and connectivity
 * and from them chooses the toolbar label, the floating buttons and what the toolbar and remote
 * button do. The camera and gallery buttons check permissions and call GetImage, which hands the
 * photo to the view model for detection or classification. Detection results are drawn by
 * PhotoCanvas_PaintSurface from the shared bitmap field and the view model's boxes. Install and
 * SwitchRemoteLocal change the view model's local/remote mode and reassign toolbarAction, which
 * the toolbar item and RemoteClicked both invoke.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Garvorio.Models;
using Garvorio.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System.Collections.Generic;
using FFImageLoading.Forms;
using Garvorio.Utils;
using Rectangle = Xamarin.Forms.Rectangle;

namespace Garvorio.Views
{
    [DesignTimeVisible(true)]
    public partial class ModelDetailPage : BaseContentPage
    {
        /// <summary>
        /// Set once by a constructor; every handler reads mode, results and flags through it.
        /// </summary>
        readonly ViewModels.ModelDetailViewModel viewModel;
        /// <summary>
        /// Decoded photo for detection models; GetImage disposes the previous one before replacing
        /// it, and painting draws it when it is not null.
        /// </summary>
        SKBitmap bitmap;
        readonly ToolbarItem toolbarItem;
        /// <summary>
        /// Canvas size recorded at the last paint that had a bitmap; box coordinates are scaled by
        /// these values, so boxes use that earlier size when no bitmap is set.
        /// </summary>
        float cvWidth;
        float cvHeight;
        /// <summary>
        /// Current behaviour of the toolbar item and the remote button; reassigned after
        /// installation, so callers must read the field at call time.
        /// </summary>
        Action toolbarAction;
        string toolbarItemText;
        /// <summary>
        /// Set only when an installed model has a newer active version; InstallModel prefers it
        /// over a fresh install.
        /// </summary>
        Action updateAction;
        /// <summary>
        /// Maps prediction labels to box colours; the main constructor replaces this empty
        /// dictionary with the view model's.
        /// </summary>
        private Dictionary<String, Color> _colors = new Dictionary<string, Color>();

        public ModelDetailPage(ViewModels.ModelDetailViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = this.viewModel = viewModel;
            CameraBtn.Clicked += CameraButton_Clicked;
            GalleryBtn.Clicked += GalleryButton_Clicked;
            ActionBtn.Clicked += ActionBtn_Clicked;
            viewModel.ActionBtnVisible = false;

            _colors = viewModel.Colors;

            // The animations are not awaited, so construction continues while they run.
            detailContainer.FadeTo(1, 50, Easing.CubicInOut);
            detailContainer.TranslateTo(0, 0, 50, Easing.CubicInOut);
            descriptionContainer.FadeTo(1, 200, Easing.CubicInOut);
            descriptionContainer.TranslateTo(0, 0, 200, Easing.CubicInOut);

            var model = viewModel.Model;

            // Models that cannot be installed are used remotely only, and inference needs a
            // connection.
            if (!model.IsInstallable)
            {
                FloatingAddButton.IsVisible = Utils.Utils.PlatformBool(false, false);
                FloatingRemoteButton.IsVisible = Utils.Utils.PlatformBool(false, true);
                if (viewModel.InternetConnected)
                {
                    toolbarItemText = "Online only";
                    toolbarAction = async () => await DisplayAlert("Online only", "You cannot install this model to use it offline.", "OK");
                    viewModel.InferenceEnabled = true;
                }
                else
                {
                    toolbarItemText = "Connection needed";
                    toolbarAction = async () => await DisplayAlert("Connection needed", "You need an internet connection to use this model.", "OK");
                    viewModel.InferenceEnabled = false;
                }
            }
            else if (viewModel.InternetConnected)
            {
                // Installed and online: the toolbar toggles between local and remote use, and the
                // icon shows the current mode.
                if (model.IsInstalled(model.InstalledVersionId))
                {
                    toolbarItemText = viewModel.ToolbarLbl;
                    FloatingRemoteButton.IsVisible = Utils.Utils.PlatformBool(false, true);
                    FloatingRemoteButton.ImageSource = viewModel.UseLocal ? MobileIcon : CloudIcon;
                    toolbarAction = () => SwitchRemoteLocal();
                    // Installed version differs from the active one, so an update button and an
                    // extra toolbar item are offered.
                    if (model.ActiveVersionId != model.InstalledVersionId)
                    {
                        FloatingAddButton.ImageSource = FileDownloadIcon;
                        FloatingAddButton.IsVisible = Utils.Utils.PlatformBool(false, true);
                        // PositionProportional makes .95/.85 fractions of the layout while 56x56
                        // stays in units, placing the remote button higher while the add button is
                        // shown.
                        AbsoluteLayout.SetLayoutBounds(FloatingRemoteButton, new Rectangle(.95, .85, 56, 56));
                        AbsoluteLayout.SetLayoutFlags(FloatingRemoteButton, AbsoluteLayoutFlags.PositionProportional);
                        // Reinstalls, clears the old result, then removes the "Update" item; it
                        // sits at index 0 because it is added before the main toolbar item.
                        updateAction = async () => 
                        { 
                            await viewModel.InstallModel(true);
                            viewModel.Inference = null;
                            toolbarItem.Text = viewModel.ToolbarLbl;
                            ToolbarItems.RemoveAt(0);
                            FloatingAddButton.IsVisible = Utils.Utils.PlatformBool(false, false);
                            AbsoluteLayout.SetLayoutBounds(FloatingRemoteButton, new Rectangle(.95, .95, 56, 56));
                            AbsoluteLayout.SetLayoutFlags(FloatingRemoteButton, AbsoluteLayoutFlags.PositionProportional);
                        };
                        var updateItem = new ToolbarItem(viewModel.ToolbarLbl, null, updateAction);
                        updateItem.Text = "Update";
                        this.ToolbarItems.Add(updateItem);

                    }
                }
                else
                {
                    // Online but not installed: offer installation and keep the remote button at
                    // the lower position.
                    FloatingAddButton.IsVisible = Utils.Utils.PlatformBool(false, true);
                    FloatingRemoteButton.IsVisible = Utils.Utils.PlatformBool(false, false);
                    AbsoluteLayout.SetLayoutBounds(FloatingRemoteButton, new Rectangle(.95, .95, 56, 56));
                    AbsoluteLayout.SetLayoutFlags(FloatingRemoteButton, AbsoluteLayoutFlags.PositionProportional);
                    toolbarItemText = "Install";
                    toolbarAction = async () =>  await Install();
                }

                viewModel.InferenceEnabled = true;
            }
            else
            {
                // Offline: inference is enabled only when a local copy is installed.
                toolbarItemText = "Offline";
                if (model.IsInstalled(model.InstalledVersionId))
                {
                    toolbarAction = async () => await DisplayAlert("Model installed", "You are offline, but can use the model locally.", "OK");
                    viewModel.InferenceEnabled = true;
                }
                else
                {
                    toolbarAction = async () => await DisplayAlert("No connection", "Go online to use and/or install the model", "OK");
                    viewModel.InferenceEnabled = false;
                }
            }
            // The lambda calls the field rather than capturing the current delegate, so later
            // reassignments of toolbarAction take effect without rebuilding the item.
            toolbarItem = new ToolbarItem(viewModel.ToolbarLbl, null, () => toolbarAction());
            toolbarItem.Text = toolbarItemText;

            this.ToolbarItems.Add(toolbarItem);
        }

        /// <summary>
        /// Flips between local and remote inference, clears the previous result so it is not shown
        /// under the new mode, and updates the label and icon to match.
        /// </summary>
        private void SwitchRemoteLocal()
        {
            viewModel.UseLocal = !viewModel.UseLocal;
            viewModel.Inference = null;
            toolbarItem.Text = viewModel.ToolbarLbl;
            if (viewModel.UseLocal)
            {
                FloatingRemoteButton.ImageSource = MobileIcon;
            }
            else
            {
                FloatingRemoteButton.ImageSource = CloudIcon;
            }
            AbsoluteLayout.SetLayoutBounds(FloatingRemoteButton, new Rectangle(.95, .95, 56, 56));
            AbsoluteLayout.SetLayoutFlags(FloatingRemoteButton, AbsoluteLayoutFlags.PositionProportional);
        }

        /// <summary>
        /// Asks before using mobile data; answering "No" leaves the page unchanged.
        /// </summary>
        async Task Install()
    {
        var goAhead = true;
        if (!viewModel.HasWifi())
        {
            goAhead = await DisplayAlert("No wifi", "Would you like to install using mobile data?", "Yes", "No");
        }

        if (goAhead)
        {
            toolbarItem.Text = "Installing...";
            // After installing, SwitchRemoteLocal flips UseLocal, so the mode changes from
            // whatever it was before installation.
            await viewModel.InstallModel(false);
            SwitchRemoteLocal();
            // Installed: the toolbar item and the remote button switch from now on.
            toolbarAction = () => SwitchRemoteLocal();
            FloatingAddButton.IsVisible = Utils.Utils.PlatformBool(false, false);
            FloatingRemoteButton.IsVisible = Utils.Utils.PlatformBool(false, true);
        }
    }

    /// <summary>
    /// DisplayActionSheet returns the chosen button text, so each branch compares against the same
    /// strings it was built from; Cancel or dismissal matches none and does nothing.
    /// </summary>
    private async void ActionBtn_Clicked(object sender, EventArgs e)
    {
        var wikipediaAction = "Wikipedia: " + viewModel.Prediction;
        var googleAction = "Google: " + viewModel.Prediction;
        var customAction = "My custom action";
        var reportAction = "Report wrong prediction";
        var action = await DisplayActionSheet("GarvoRio Action", "Cancel", null, googleAction, wikipediaAction, customAction, reportAction);
        if (action == customAction)
        {
            await DisplayAlert("GarvoRio Alert", "In the future, you can add custom follow-up actions", "OK");
        }
        else if (action == googleAction)
        {
            // The prediction is URL-encoded, so characters such as & or # stay in the query.
            await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://www.google.com/search?q=" + Uri.EscapeDataString(viewModel.Prediction)));
        }
        else if (action == wikipediaAction)
        {
            // The prediction is escaped as a path segment of the article address.
            await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://en.wikipedia.org/wiki/" + Uri.EscapeDataString(viewModel.Prediction)));
        }
        else if (action == reportAction)
        {
            await viewModel.ReportWrongPrediction();
        }
    }

    /// <summary>
    /// Builds a page around an empty Model; it wires no button handlers and adds no toolbar items.
    /// </summary>
    public ModelDetailPage()
        {
            InitializeComponent();

            var model = new Model();
            this.viewModel = new ViewModels.ModelDetailViewModel(model);
            BindingContext = this.viewModel;
        }

        private async void CameraButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Permission is requested only when it is not already granted; an exception from
                // the flow stops the busy indicator and is reported.
                var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                if (cameraStatus != PermissionStatus.Granted)
                    cameraStatus = await Permissions.RequestAsync<Permissions.Camera>();

                if (cameraStatus == PermissionStatus.Granted)
                    await GetImage(false);
                else
                    await DisplayAlert("GarvoRio needs your permission", "We need access to your camera to make predictions. Go to Settings -> GarvoRio -> Photos and enable access to photos.", "Ok");
            }
            catch (Exception)
            {
                // Turns the busy flag off in case GetImage had already turned it on before
                // failing.
                ToggleIndicator(false);
                await DisplayAlert("Prediction failed", "Please try again.", "OK");
            }
        }

        private async void GalleryButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                var galleryStatus = await Permissions.CheckStatusAsync<Permissions.Photos>();
                if (galleryStatus != PermissionStatus.Granted)
                    galleryStatus = await Permissions.RequestAsync<Permissions.Photos>();
                if (galleryStatus == PermissionStatus.Granted)
                    await GetImage(true);
                else
                    await DisplayAlert("GarvoRio needs your permission", "We need access to your gallery to make predictions. Go to Settings -> GarvoRio -> Photos and enable access to photos.", "Ok");
            }
            catch (Exception)
            {
                ToggleIndicator(false);
                await DisplayAlert("Prediction failed", "Please try again.", "OK");
            }
        }

        async Task GetImage(bool fromGallery)
        {
            // Clears old boxes and hides the action button before a new photo is chosen.
            viewModel.Detection = null;
            viewModel.ActionBtnVisible = false;

            // Virtual devices are forced to use gallery
            if (DeviceInfo.DeviceType == DeviceType.Virtual) {
                fromGallery = true;
            }

            // Both paths ask for a medium-size, rotated photo; camera shots are saved to the album
            // only when the model's privacy setting is off.
            var file = fromGallery
                ? await Plugin.Media.CrossMedia.Current.PickPhotoAsync(new Plugin.Media.Abstractions.PickMediaOptions()
                {
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
                    RotateImage = true,
                })
                : await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions()
                {
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
                    RotateImage = true,
                    SaveToAlbum = !viewModel.Model.PrivacyEnabled
                });

            // The busy flag is set after picking and cleared at the end even when no photo was
            // chosen.
            ToggleIndicator(true);
            if (file != null)
            {
                
                viewModel.Inference = null;
                viewModel.InferenceTime = string.Empty;

                // Local inference is forced only when offline and the installed version is
                // present; online, the view model's own mode applies.
                var forceOffline = !viewModel.InternetConnected && viewModel.Model.IsInstalled(viewModel.Model.InstalledVersionId);

                if (viewModel.IsDetection)
                {
                    // The photo is decoded into the bitmap and the canvas repainted before
                    // detection, so the photo shows first and the boxes appear on the second
                    // repaint.
                    bitmap?.Dispose();
                    using (var photo = file.GetStreamWithImageRotatedForExternalStorage())
                        bitmap = SKBitmap.Decode(photo);
                    PhotoCanvas.InvalidateSurface();
                    await viewModel.Detect(file, forceOffline: forceOffline);
                    file.Dispose();
                    PhotoCanvas.InvalidateSurface();
                } else
                {
                    // The stream factories run when the image is loaded, not here, so file must
                    // still be open when DetailImage loads it.
                    var source = Task<ImageSource>.Factory.StartNew(() =>
                    {
                        // ios is weird
                        if (Device.RuntimePlatform == "iOS")
                        {
                            return ImageSource.FromStream(() => {
                                return file.GetStreamWithImageRotatedForExternalStorage();
                            });
                        }
                        else
                        {
                            return ImageSource.FromStream(() => {
                                return file.GetStream();
                            });
                        }
                    });

                    DetailImage.Source = await source;
                    // The action button appears only after a classification result, since its menu
                    // searches for the prediction.
                    await viewModel.Infer(file, forceOffline: forceOffline);
                    viewModel.ActionBtnVisible = true;
                }
            }
            ToggleIndicator(false);
        }

        private void PhotoCanvas_PaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKCanvas canvas = args.Surface.Canvas;

            if (bitmap != null)
            {
                // Height-to-width ratios of the bitmap and of the view, used below to resize the
                // view so it matches the photo's shape.
                double bitmapVirtualHeight = (double)bitmap.Height / bitmap.Width;
                double canvasVirtualHeight = PhotoCanvas.Height / PhotoCanvas.Width;

                canvas.Clear();
                SKImageInfo bmInfo = new SKImageInfo(info.Width, info.Height, info.ColorType, info.AlphaType, info.ColorSpace);

                // Width vs height may differ, so dynamically correct it
                if (System.Math.Abs(bitmap.Width - info.Width) < System.Math.Abs(bitmap.Height - info.Height))
                {
                    // Example: a 600x800 bitmap on a 1200x1800 surface gives differences 600 and
                    // 1000, so this branch runs with ratio 2 and height 1600, width staying 1200.
                    double ratio = (double)info.Width / bitmap.Width;

                    int dynHeight = (int)System.Math.Floor(bitmap.Height * ratio);
                    bmInfo.Height = dynHeight;
                }
                else
                {
                    // Otherwise the surface height is kept and the width scaled; the view's width
                    // request is set to that pixel width.
                    double ratio = (double)info.Height / bitmap.Height;
                    int dynWidth = (int)System.Math.Floor(bitmap.Width * ratio);
                    bmInfo.Width = dynWidth;
                    PhotoCanvas.WidthRequest = dynWidth;
                }

                // Example: a 600x800 bitmap (ratio 1.333) in a 300x300 view (ratio 1) requests a
                // height of 400, so the view takes the photo's shape.
                var aspectRatio = bitmapVirtualHeight / canvasVirtualHeight;
                PhotoCanvas.HeightRequest = PhotoCanvas.Height * aspectRatio;

                using (var scaledImage = bitmap.Resize(bmInfo, SKFilterQuality.High))
                    canvas.DrawBitmap(scaledImage, 0, 0);
                cvWidth = PhotoCanvas.CanvasSize.Width;
                cvHeight = PhotoCanvas.CanvasSize.Height;
            }

            // Boxes are drawn even without a bitmap, using the last recorded canvas size.
            if (viewModel?.Detection?.Boxes != null)
            {
                foreach (var prediction in viewModel?.Detection?.Boxes)
                {
                    Color col;
                    _colors.TryGetValue(prediction.Label, out col);
                    // Labels that give Color.Default are drawn blue.
                    if (col == Color.Default)
                    {
                        col = Color.Blue;
                    }
                    SKPaint paint = new SKPaint
                    {
                        StrokeWidth = 5,
                        Color = col.ToSKColor(),
                        Style = SKPaintStyle.Stroke
                    };

                    var r = prediction.Rectangle;

                    // Box coordinates are multiplied by the canvas size, treating them as
                    // fractions: XMin .25 and XMax .75 on an 800-wide canvas give x 200 and width
                    // 400.
                    canvas.DrawRect((float)r.XMin * cvWidth, (float)r.YMin * cvHeight, (float)(r.XMax - r.XMin) * cvWidth, (float)(r.YMax - r.YMin) * cvHeight, paint);
                    paint.Dispose();

                }
            }
        }
        void ToggleIndicator(bool active)
        {
            // The page's busy state uses the view model's IsInstalling flag, shared with
            // installation.
            viewModel.IsInstalling = active;
        }

        /// <summary>
        /// Runs the pending update when one was set up in the constructor, otherwise a first
        /// installation.
        /// </summary>
        private async void InstallModel(System.Object sender, EventArgs e)
        {
            if (updateAction != null)
            {
                updateAction();
            }
            else
            {
                await Install();
            }
        }

        /// <summary>
        /// Does whatever the toolbar item currently does, so both controls stay in step after
        /// installation.
        /// </summary>
        private void RemoteClicked(object sender, EventArgs e)
        {
            toolbarAction();
        }
    }
}
