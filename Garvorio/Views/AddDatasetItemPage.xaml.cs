/*
 * Runs a camera capture page that turns each photo into a dataset item. Slider changes set the
 * camera zoom. Pinch gestures move the slider, and both pinching and the camera becoming available
 * call UpdateZoom to fit the slider range to the camera's maximum zoom. Each capture is reoriented
 * by the platform service, written to a file, saved to the view model's database and then synced.
 */
using FontAwesome;
using Garvorio.Models;
using Garvorio.Services;
using Garvorio.Utils;
using Garvorio.ViewModels;
using System;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Garvorio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddDatasetItemPage : BaseContentPage
    {
        AddDatasetItemViewModel viewModel;

        IPlatformService _platformService;

        /// <summary>
        /// Page content scale captured when a pinch starts and used to weight each pinch step. It
        /// is reset to 1 when the camera reports it is available.
        /// </summary>
        double startScale;

        public AddDatasetItemPage()
        {
            _platformService = DependencyService.Get<IPlatformService>();
            startScale = 1.0f;
            InitializeComponent();
            
            // The initial label shows the raw slider value, while later updates round it.
            zoomLabel.Text = $"Zoom: {zoomSlider.Value}";

            BindingContext = viewModel = new AddDatasetItemViewModel();

            SetNavigationBar(false);
        }

        private void ZoomSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            cameraView.Zoom = (float)zoomSlider.Value;
            zoomLabel.Text = $"Zoom: {Math.Round(zoomSlider.Value)}";
        }

        private void FlashSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            cameraView.FlashMode = e.Value ? CameraFlashMode.On : CameraFlashMode.Off;
        }

        private async void CameraView_MediaCaptured(object sender, MediaCapturedEventArgs e)
        {
            var image = e.Image;
            // One GUID serves as both the item id and the storage id, so the file is saved as
            // "<guid>.jpg".
            var id = Guid.NewGuid().ToString();
            DatasetItem dsItem = new DatasetItem()
            {
                Id = id,
                Extension = "jpg",
                DatasetId = Utils.Globals.DatasetId,
                VersionId = Utils.Globals.VersionId,
                SplitId = viewModel.SelectedSplit?.Id,
                StorageId = id
            };

            var label_id = viewModel.SelectedLabel?.Id;
            // The ids "All" and "Unlabelled" are stored as an empty label id. Any other id,
            // including null, is stored as it is.
            if (label_id == "All" || label_id == "Unlabelled")
            {
                dsItem.LabelId = string.Empty;
            }
            else
            {
                dsItem.LabelId = label_id;
            }

            var imgData = e.ImageData;

            // fix orientation
            imgData = await _platformService.PrepareImage(imgData, e.Rotation);


            // The image file is written before the database record is saved, and syncing runs only
            // after both succeed.
            await Utils.Utils.SaveFile($"{dsItem.StorageId}.{dsItem.Extension}", imgData);
            await viewModel.Db.Save(dsItem);

            shutterButton.IsEnabled = true;

            // sync to web
            await Sync(false);
        }

        private void CameraView_OnAvailable(object sender, bool e)
        {
            System.Diagnostics.Debug.WriteLine($"Avail. {e}");

            if(e)
            {
                // On availability the pinch scale is reset and the slider range is fitted to the
                // camera before the controls are enabled.
                UpdateZoom(cameraView.Zoom, true);
                cameraView.FlashMode = CameraFlashMode.Off;
            }

            shutterButton.IsEnabled = e;
            zoomSlider.IsEnabled = e;
        }

        private void BackButtonClicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private async void CameraButtonClicked(object sender, EventArgs e)
        {
            // we stop automatically appearing button being grey/disabled
            await shutterButton.ScaleTo(0.8, 50);
            await shutterButton.ScaleTo(1, 50);
        }

        private void PinchGestureRecognizer_PinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            
            if (e.Status == GestureStatus.Started)
            {
                // Store the current scale
                startScale = Content.Scale;
            }
            if (e.Status == GestureStatus.Running)
            {
                // Apply scale factor

                zoomSlider.Value += (e.Scale - 1) * startScale;
                zoomSlider.Value = Math.Max(1, zoomSlider.Value);

                UpdateZoom(zoomSlider.Value);
            }
        }

        // reset only works for stopping, 1st iteration etc
        private void UpdateZoom(double zoomValue, bool reset=false)
        {
            System.Diagnostics.Debug.WriteLine($"M {cameraView.MaxZoom}");

            if(reset)
            {
                // starting
                startScale = 1.0f;
            }

            var cameraMaxZoom = cameraView.MaxZoom;

            // With slider minimum 1 and value 3, a MaxZoom of 8 sets the maximum to 8. A MaxZoom
            // of 1 fails the test and sets the maximum to 2.
            if (cameraMaxZoom > zoomSlider.Minimum && cameraMaxZoom >= zoomSlider.Value)
            {
                zoomSlider.Maximum = cameraMaxZoom;
            }
            else
            {
                // don't zoom at all
                zoomSlider.Maximum = zoomSlider.Minimum + 1;
            }
        }
    }
}
