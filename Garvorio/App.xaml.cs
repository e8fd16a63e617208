/*
 * Sets up the app at launch: registers services with the dependency container, applies the theme
 * and re-applies it on system theme changes, then shows the login page or the tabbed main page
 * depending on saved credentials.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Garvorio.Services;
using Garvorio.Views;
using Xamarin.Essentials;
using Garvorio.Utils;

namespace Garvorio
{
    public partial class App : Application
    {

        public App()
        {
            InitializeComponent();

            DependencyService.Register<ModelsDataStore>();
            DependencyService.Register<RestService>();

            DependencyService.Register<Database>();
            DependencyService.Register<FileService>();
            DependencyService.Register<SyncService>();

            // A missing preference comes back as the empty default, so absent and blank
            // credentials are treated alike below.
            var username = Preferences.Get("username", string.Empty);
            var apikey = Preferences.Get("apikey", string.Empty);
            
            Utils.Utils.SetTheme();

            Current.RequestedThemeChanged += Current_RequestedThemeChanged;

            // Both values must be present to skip login; the early return stops MainPage being
            // replaced by the tabs.
            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(apikey))
            {
                MainPage = new LoginPage();
                return;
            }

            MainPage = new GarvoRioTabs();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        private void Current_RequestedThemeChanged(object sender, AppThemeChangedEventArgs e)
        {
            Utils.Utils.SetTheme();
        }
    }
}
