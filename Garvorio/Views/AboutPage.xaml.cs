/*
 * Code-behind for the about page that starts item syncing through the view model's button state
 * and asks for confirmation before deleting the account.
 */
using Garvorio.Services;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;



namespace Garvorio.Views
{
    [DesignTimeVisible(true)]
    public partial class AboutPage : BaseContentPage
    {
        ViewModels.AboutViewModel _vm;
        public AboutPage()
        {
            InitializeComponent();
            // Read after InitializeComponent so a context set by the XAML is present; the as cast
            // leaves _vm null if it isn't an AboutViewModel.
            _vm = BindingContext as ViewModels.AboutViewModel;
        }

        private async void StartSync(object sender, EventArgs e)
        {
            // Disabled before awaiting so repeated taps can't start overlapping syncs.
            _vm.SyncBtnEnabled = false;
            await syncService.SyncItems();
            // Stays disabled if SyncService still reports Busy once this call returns.
            _vm.SyncBtnEnabled = !SyncService.Busy;
        }

        private async void DeleteButtonClicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Delete account", "Do you want to delete your account?", "Yes", "No"))
            {
                await _vm.DeleteAccount();
            }
        }

        
    }
}
