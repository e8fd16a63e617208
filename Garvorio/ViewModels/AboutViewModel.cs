using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Garvorio.Models;
using Garvorio.Utils;
using Garvorio.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Garvorio.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public string AppName { get; set; }
        public string AppSubTitle { get; set; }
        public string BaseLine { get; set; }
        public string Version { get; set; }
        public string ActionLbl { get; set; }
        public string LogoutLbl { get; set; }

        public string DeleteAccountLbl { get; set; }
        public ICommand OpenWebCommand { get; }
        public ICommand LogoutCommand { get; }

        public string WifiOnlyLabel { get; set; }
        /// <summary>
        /// Read and written straight through Preferences, so the setting outlives this view model,
        /// and it defaults to true (sync only on Wi-Fi) when never set, as in SyncService.
        /// </summary>
        public Boolean WifiOnly
        {
            get
            {
                return (Preferences.Get("wifi_only", true));
            }
            set
            {
                Preferences.Set("wifi_only", value);
            }
        }

        public string StartSyncLbl
        {
            get
            {
                if (SyncBtnEnabled)
                {
                    return "Start sync";
                } else
                {
                    return "Sync in progress...";
                }
            }
        }

        public Color SyncBackgroundColor
        {
            get
            {
                return Color.FromHex("#3596fc");
            }
        }

        public double SyncOpacity
        {
            get
            {
                if (SyncBtnEnabled)
                {
                    return 1.0;
                } else
                {
                    return 0.5;
                }
            }
        }

        public Color SyncFontColor
        {
            get
            {
                if (SyncBtnEnabled)
                {
                    return Color.White;
                } else
                {
                    return Color.Red;
                }
            }
        }

        bool _syncBtnEnabled;
        /// <summary>
        /// The label, opacity and font colour are derived from this flag, so each must be raised
        /// here too, or bound views keep stale values.
        /// </summary>
        public bool SyncBtnEnabled
        {
            get
            {
                return _syncBtnEnabled;
            }
            set
            {
                _syncBtnEnabled = value;
                OnPropertyChanged(nameof(SyncBtnEnabled));
                OnPropertyChanged(nameof(StartSyncLbl));
                OnPropertyChanged(nameof(SyncOpacity));
                OnPropertyChanged(nameof(SyncFontColor));
            }
        }

        public AboutViewModel()
        {
            Title = "About";
            AppName = "GarvoRio.ai - The AI Marketplace";
            BaseLine = "Create, use, share AI";
            Version = AppInfo.VersionString;

            ActionLbl = "Visit online";
            LogoutLbl = "Log out";
            DeleteAccountLbl = "Delete Account";

            WifiOnlyLabel = "Require wifi to Sync";

            OpenWebCommand = new Command(() => Launcher.OpenAsync(new Uri("https://garvorio.example")));
            LogoutCommand = new Command(() => Logout());
            SyncBtnEnabled = true;

            // Anyone sending "Busy" with a bool, sender typed as object, toggles the sync button:
            // true disables it and false re-enables it. The subscription is keyed on this view
            // model, so it ends when the view model is collected.
            MessagingCenter.Subscribe<object, Boolean>(
                this, "Busy",
                 (sender, arg) =>
                 {
                     SyncBtnEnabled = (!arg);
                 });
        }

        /// <summary>
        /// Clears the stored credentials, profile keys and last list refresh, then replaces the whole main page so no
        /// tab keeps a back stack into signed-in pages.
        /// </summary>
        void Logout()
        {
            Preferences.Remove("username");
            Preferences.Remove("apikey");
            Preferences.Remove("userid");

            Preferences.Remove("email");
            Preferences.Remove("firstname");
            Preferences.Remove("name");
            Preferences.Remove(Constants.PREFS_LAST_SYNC_TIME);

            Application.Current.MainPage = new LoginPage();
        }

        /// <summary>
        /// Logs out only when the server reports the delete succeeded; on failure the local session
        /// is left intact. With no stored user id the id sent is empty.
        /// </summary>
        public async Task DeleteAccount()
        {
            Console.WriteLine("delete model");
            string endpoint = "users";
            string id = Preferences.Get("userid", String.Empty);
            if (await RestService.Delete(endpoint, id))
            {
                Logout();
            }
        }
    }
}
