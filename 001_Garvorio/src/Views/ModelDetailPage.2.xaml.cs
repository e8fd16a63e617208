using System;
using System.Threading.Tasks;
using Garvorio.Model;
using Garvorio.Services;
using Garvorio.Utils.Constants;
using Garvorio.ViewModels;
using Xamarin.Forms;

namespace Garvorio.Views
{
    public partial class ModelDetailPage : BaseContentPage
    {
        /// <summary>
        /// If the model is available remotely, does install. If local, does the inference. If neither, error message.
        /// </summary>
        async void OnActionClicked(object sender, EventArgs e)
        {
            // A model counts as installed only when a local entry has the same Name; any match
            // sends the tap to inference instead of install.
            if (IOService.GetInstalledModelList().Find(m => m.Name.Equals(MyModel.Name)) != null)
            {
                var viewModel = this.BindingContext as ModelDetailViewModel;
                await viewModel.ClassifyImage(true);
                // The container takes its background and gradient stops from the inference result,
                // so these run only after ClassifyImage has finished.
                detailContainer.Background = viewModel.Inference.Background;
                detailContainer.BackgroundGradientStops = viewModel.Inference.GradientStops;
            }
            else
            {
                if (IOService.IsConnected())
                {
                    await Install();
                    await DisplayAlert("Model installed", "You are offline, but can use the model locally.", "OK");
                }
                else
                {
                    await DisplayAlert("Connection needed", "You need an internet connection to use this model.", "OK");
                }
            }
        }

        async Task Install()
        {
            var viewModel = this.BindingContext as ModelDetailViewModel;
            // Only a model whose action reads as install can be downloaded; any other model stays
            // online only.
            if (viewModel.ActionName == Constant.STR_INSTALL)
            {
                // Connection is checked again here because Install can be reached without the
                // caller's check.
                if (IOService.IsConnected())
                {
                    await viewModel.InstallModel(true);
                    // Clearing Inference keeps a result from before the install from showing
                    // afterwards.
                    viewModel.Inference = null;
                    toolbarItem.Text = viewModel.ToolbarLbl;
                    // This removes the first toolbar item, so it assumes that slot holds the
                    // install entry.
                    ToolbarItems.RemoveAt(0);
                    FloatingAddButton.IsVisible = Utils.Utils.PlatformBool(false, false);
                    AbsoluteLayout.SetLayoutBounds(FloatingRemoteButton,
                     new Rectangle(0.95, 0.95, 56, 56));
                    AbsoluteLayout.SetLayoutFlags(FloatingRemoteButton, AbsoluteLayoutFlags.PositionProportional);
                }
                else
                    await DisplayAlert("No connection", "Go online to use and/or install the model", "OK");
            }
            else
            {
                await DisplayAlert("Online only", "You cannot install this model to use it offline.", "OK");
            }
        }

        void OnRemoteLocalClicked(object sender, EventArgs e)
        {
            SwitchRemoteLocal();
        }
    }
}
