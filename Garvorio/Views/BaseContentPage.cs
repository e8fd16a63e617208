/*
 * Base Xamarin.Forms page that sets navigation-bar visibility per platform when constructed and
 * starts a sync each time it appears. The sync runs on an unawaited background task, so
 * OnAppearing returns before it finishes.
 */
using Garvorio.Services;
using Garvorio.Views;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Garvorio.Views
{
    public class BaseContentPage : ContentPage
    {
        /// <summary>
        /// Resolved once per page instance, before the constructor body runs.
        /// </summary>
        public SyncService syncService = DependencyService.Get<SyncService>();
        public bool DoSync { get; set; } = true;

        public BaseContentPage()
            : base()
        {
            SetNavigationBar();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Exceptions thrown by Sync are not observed here.
            Task.Run(async () =>
            {
                await Sync();
            });
        }

        public void SetNavigationBar(bool iOS = true, bool android = false)
        {
            // With the defaults, the bar shows on iOS and is hidden on every other platform.
            var showNavBar = Device.RuntimePlatform == Device.iOS ? iOS : android;
            NavigationPage.SetHasNavigationBar(this, showNavBar);
        }

        public async Task Sync(bool preventSync = false)
        {
            // preventSync skips one call without changing DoSync.
            if (DoSync && !preventSync)
            {
                await syncService.SyncItems();
            }
        }
    }
}
