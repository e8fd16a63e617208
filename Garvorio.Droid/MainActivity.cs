/*
 * Android entry activity: it initialises Xamarin.Forms, registers the platform implementations of
 * the prediction and platform services, and then loads the shared App.
 */
using Android.App;
using Android.OS;
using Garvorio.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Garvorio.Droid
{
    [Activity(Label = "Garvorio", Theme = "@style/MainTheme", MainLauncher = false)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Forms.Init(this, savedInstanceState);
            // These are registered before LoadApplication, so App and its pages can already
            // resolve them.
            DependencyService.Register<IPredictionService, PredictionService>();
            DependencyService.Register<IPlatformService, PlatformService>();
            LoadApplication(new App());
        }
    }
}
