/*
 * Gives view models derived from it shared plumbing: services looked up through DependencyService,
 * connectivity checks, bindable Title and IsBusy properties, and a sign-in step that saves the
 * returned user to Preferences and replaces the app root with the tab page. Property setters go
 * through SetProperty, which stores the value and raises PropertyChanged only when the new value
 * differs from the old one.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Garvorio.Models;
using Garvorio.Services;
using Garvorio.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Garvorio.Utils;

namespace Garvorio.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        bool isBusy = false;
        /// <summary>
        /// Each read asks DependencyService again rather than caching, so the instance returned
        /// follows whatever is registered at that moment.
        /// </summary>
        public IDataStore DataStore => DependencyService.Get<IDataStore>();

        public IRestService RestService => DependencyService.Get<IRestService>();
        public Database Db => DependencyService.Get<Database>();

        public Boolean ShowDebug => false;


        public bool IsBusy
        {
            get { return isBusy; }
            set { 
                    SetProperty(ref isBusy, value); 
            }
        }

        /// <summary>
        /// True only for full Internet access; None, Local, ConstrainedInternet and Unknown all
        /// give false.
        /// </summary>
        public Boolean InternetConnected => (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet);

        public async Task<Boolean> ServiceReachable()
        {
            return await this.RestService.GarvoRioReachable();
        }

        public Boolean HasWifi()
        {
            return (this.RestService.HasWifi());
        }

        string title = string.Empty;
        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        public Color GarvorioColor => Constants.GARVORIO_COLOR;

        /// <summary>
        /// Stores the user a login or registration returned and opens the tabs.
        /// </summary>
        protected void SignIn(LoginReply loginReply)
        {
            //Save user data
            Preferences.Set(Constants.PREFS_USERNAME, loginReply.Username);
            Preferences.Set(Constants.PREFS_APIKEY, loginReply.Apikey);
            Preferences.Set(Constants.PREFS_NAME, loginReply.Name);
            Preferences.Set(Constants.PREFS_FIRSTNAME, loginReply.Firstname);
            Preferences.Set(Constants.PREFS_EMAIL, loginReply.Email);
            Preferences.Set(Constants.PREFS_USERID, loginReply.Id);
            // Set new app root
            Application.Current.MainPage = new GarvoRioTabs();
        }
        


        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            // An equal value returns false before any assignment or notification, so setting Title
            // to the string it already holds raises no PropertyChanged.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            // The optional callback runs after the field holds the new value but before listeners
            // hear of the change.
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Reading the event into a local first means a handler removed on another thread
            // between the null check and Invoke cannot lead to a call on null.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
