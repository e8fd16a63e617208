using Android.App;
using Android.Content;
using AndroidX.AppCompat.App;

namespace Garvorio.Droid
{
    // Set as your entry point. Set the theme, optional
    // Set the intent filter as the entry point for the applications
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true)]
    public class SplashActivity : AppCompatActivity
    {
        /// <summary>
        /// The app is launched on every resume. NoHistory removes the splash activity from the back
        /// stack, so returning does not show it again.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            StartupApp();
        }

        private void StartupApp()
        {
            StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity)));
        }
    }
}
