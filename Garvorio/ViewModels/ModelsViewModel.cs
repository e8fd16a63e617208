/*
 * Drives the model lists (own, public or shared, by ModelType). The constructor passes stored
 * credentials to RestService and sets the title. ExecuteLoadItemsCommand syncs models from the
 * server when online and reachable, writes them to the local Db, and then LoadLocalModels reads
 * the Db, filters and sorts by ModelType, and refills Items. IsBusy guards the sync and IsLoading
 * guards the local load, so overlapping calls return at once; Globals.PreventUploadCount is raised
 * for the length of a sync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Garvorio.Models;
using Garvorio.Views;
using Garvorio.Utils;

namespace Garvorio.ViewModels
{

    public class ModelsViewModel : BaseViewModel
    {
        public ObservableCollection<Model> Items { get; set; }
        public bool IsLoading { get; set; }
        public bool DataRefreshNeeded
        {
            get
            {
                // A device that never synced reads DateTime.MinValue, so the interval is huge and
                // a refresh is needed; a sync 90 seconds ago also gives true.
                DateTime lastSync = Preferences.Get(Constants.PREFS_LAST_SYNC_TIME, DateTime.MinValue);
                TimeSpan timeSinceLastSync = DateTime.Now.Subtract(lastSync);
                if (timeSinceLastSync.TotalSeconds > Constants.DATA_REFRESH_INTERVAL_SECONDS)
                    return true;
                return false;
            }
        }

        private Command _loadItemsCommand;
        public Command LoadItemsCommand
        {
            get
            {
                // Created on first access and reused, so bindings always see the same command.
                return _loadItemsCommand ?? (_loadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand()));
            }
        }

        public MenuItemType ModelType { get; set; }

        /// <summary>
        /// Both of these derive from IsBusy, and ExecuteLoadItemsCommand raises their notifications
        /// by hand whenever it changes IsBusy.
        /// </summary>
        public bool RefreshViewEnabled
        {
            get { return !IsBusy; }
        }
        public bool IsRefreshing
        {
            get { return IsBusy; }
        }

        private bool _listViewVisible;
        public bool ListViewVisible
        {
            get { return _listViewVisible; }
            set {
                // Notifies EmptyStateLabelVisible too, since that is just the inverse of this
                // value.
                SetProperty(ref _listViewVisible, value);
                OnPropertyChanged("EmptyStateLabelVisible");
            }
        }
        public bool EmptyStateLabelVisible
        {
            get { return !ListViewVisible; }
        }

        public string EmptyStateLabel
        {
            get
            {
                switch (ModelType)
                {
                    case MenuItemType.Models:
                        return "You don't seem to have any models of your own yet.";
                    case MenuItemType.PublicModels:
                        return "There are no public models at the moment.";
                    case MenuItemType.SharedModels:
                        return "Unfortunately, no one has shared a model with you so far...";
                    default:
                        return string.Empty;
                }
            }
        }

        public string TitleText
        {
            get
            {
                switch (ModelType)
                {
                    case MenuItemType.PublicModels:
                        return "Public Models";
                    case MenuItemType.Models:
                        return "My Models";
                    case MenuItemType.SharedModels:
                        return "Shared with me";
                    case MenuItemType.Datasets:
                        return "Datasets";
                    case MenuItemType.About:
                        return "About";
                    case MenuItemType.Logout:
                        return "Logout";
                    default:
                        return string.Empty;
                }
            }
        }

        public ModelsViewModel(MenuItemType modelType)
        {
            // Empty strings are passed when the user has not stored credentials.
            var username = Preferences.Get(Constants.PREFS_USERNAME, string.Empty);
            var apikey = Preferences.Get(Constants.PREFS_APIKEY, string.Empty);
            RestService.UpdateAuthentication(username, apikey);
            ModelType = modelType;
            Title = TitleText;
            Items = new ObservableCollection<Model>();
        }

        public async Task LoadLocalModels()
        {
            // A call made while a load is running returns at once without waiting for it.
            if (IsLoading)
                return;
            IsLoading = true;
            try
            {
                List<Model> items = await Db.GetAllAsync<Model>();


                // Returning here still runs the finally block, and Items keeps its previous
                // contents.
                if (items == null)
                    return;


                //Sort
                if (ModelType == MenuItemType.PublicModels)
                {
                    // Public models are sorted oldest first, whereas the other lists put the most
                    // recently updated first.
                    items = items.OrderBy(i => i.UpdatedAt).Where(i => i.Public).ToList();
                }
                else if (ModelType == MenuItemType.SharedModels)
                {
                    items = items.OrderByDescending(i => i.UpdatedAt).Where(i => i.SharedWithMe).ToList();
                }
                else //only my models
                {
                    var user_id = Preferences.Get(Constants.PREFS_USERID, string.Empty);
                    // The else branch covers every other ModelType and shows only models whose
                    // owner matches the stored user id.
                    items = items.OrderByDescending(i => i.UpdatedAt).Where(i => i.UserId == user_id).ToList();

                }

                // Items is cleared and refilled rather than replaced, so the collection the list
                // is bound to stays the same instance.
                Items.Clear();
                foreach (var i in items)
                    Items.Add(i);
                if (Items.Count > 0)
                {
                    ListViewVisible = true;
                }
                else
                {
                    ListViewVisible = false;
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs after success, the null return or a caught exception, so later loads are
                // not blocked.
                IsLoading = false;
            }
        }

        public async Task ExecuteLoadItemsCommand()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            OnPropertyChanged("RefreshViewEnabled");
            OnPropertyChanged("IsRefreshing");
            // Offline, no sync is attempted, but the last-sync time below is still updated.
            if (InternetConnected)
            {
                // Incremented before the try and decremented after the catch, so an exception does
                // not leave the counter raised.
                Globals.PreventUploadCount++;
                try
                {
                    //Check if service is alive - this could take some time
                    var isOnline = await ServiceReachable();
                    // When the service is not reachable, neither the Db nor Items changes.
                    if (isOnline)
                    {
                        var models = await DataStore.GetItemsAsync<Model>(true);
                        //Save it all in local db
                        await Db.UpdateAll<Model>(models.ToList());

                        //Load local items
                        await LoadLocalModels();
                    }
                }
                catch (Exception)
                {
                }
                Globals.PreventUploadCount--;
            }
            IsBusy = false;
            // Written after every attempt, including failed or offline ones, so DataRefreshNeeded
            // stays false for the next 60 seconds.
            Preferences.Set(Constants.PREFS_LAST_SYNC_TIME, DateTime.Now);
            OnPropertyChanged("RefreshViewEnabled");
            OnPropertyChanged("IsRefreshing");
        }
    }
}
