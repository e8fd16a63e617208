using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Garvorio.Services;
using Xamarin.Forms;
using Garvorio.Utils;

namespace Garvorio.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        bool isBusy = false;
        /// <summary>
        /// Services are resolved from DependencyService on every access rather than cached, so each
        /// use returns whatever is registered at that moment.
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
        /// True only for full internet access; limited or captive-portal access counts as
        /// disconnected.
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
        


        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            // Equal values return false without raising PropertyChanged, so re-assigning the same
            // value causes no rebinding. onChanged runs before the notification, so handlers
            // already see its effects.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The delegate is copied first so an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
