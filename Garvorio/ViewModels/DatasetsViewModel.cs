/*
 * Loads the user's datasets into an observable list for a refreshable list page. The constructor
 * passes the stored username and API key to RestService before any request is made.
 * ExecuteLoadItemsCommand then checks IsBusy, the connection and whether the service can be
 * reached, and replaces the list only when the server answers. IsBusy drives RefreshViewEnabled,
 * IsRefreshing and EmptyStateLabel, and their changes are raised by hand when a load starts and
 * when it ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Garvorio.Models;
using Garvorio.Utils;

namespace Garvorio.ViewModels
{
    /// <summary>
    /// Lists the datasets straight from the server; unlike models they are not kept in the local
    /// database.
    /// </summary>
    public class DatasetsViewModel : BaseViewModel
    {
        public ObservableCollection<Dataset> Items { get; set; }

        private Command _loadItemsCommand;
        public Command LoadItemsCommand
        {
            get
            {
                // The command is created on first access and cached, so every binding gets the
                // same instance.
                return _loadItemsCommand ?? (_loadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand()));
            }
        }

        public bool RefreshViewEnabled
        {
            get { return !IsBusy; }
        }
        public bool IsRefreshing
        {
            get { return IsBusy; }
        }

        public string EmptyStateLabel
        {
            get { return IsBusy ? Constants.LOADING_DATA : "You don't seem to have any datasets yet."; }
        }

        public DatasetsViewModel()
        {
            // Missing preferences fall back to empty strings, so authentication is still updated,
            // just with empty credentials.
            var username = Preferences.Get(Constants.PREFS_USERNAME, string.Empty);
            var apikey = Preferences.Get(Constants.PREFS_APIKEY, string.Empty);
            RestService.UpdateAuthentication(username, apikey);
            Items = new ObservableCollection<Dataset>();
        }

        public async Task ExecuteLoadItemsCommand()
        {
            // A refresh requested while one is running is dropped, not queued.
            if (IsBusy)
                return;
            IsBusy = true;
            OnPropertyChanged("RefreshViewEnabled");
            OnPropertyChanged("IsRefreshing");
            OnPropertyChanged("EmptyStateLabel");
            // With no connection or an unreachable service, the list keeps its old contents and
            // only the busy state is reset.
            if (InternetConnected)
            {
                try
                {
                    //Check if service is alive - this could take some time
                    var isOnline = await ServiceReachable();
                    if (isOnline)
                    {
                        // A failed request returns null and leaves the list as it was.
                        var datasets = await DataStore.GetItemsAsync<Dataset>(true);
                        if (datasets != null)
                        {
                            Items.Clear();
                            foreach (var d in datasets)
                                Items.Add(d);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // This is reached after a swallowed exception too, so the refresh spinner stops.
            IsBusy = false;
            OnPropertyChanged("RefreshViewEnabled");
            OnPropertyChanged("IsRefreshing");
            OnPropertyChanged("EmptyStateLabel");
        }
    }
}
