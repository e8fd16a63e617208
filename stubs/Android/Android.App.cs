// Stand-in for Mono.Android's Android.App and AndroidX.AppCompat.App (no Android SDK here): activities that
// StartActivity creates and runs (OnCreate, then OnResume) on the calling thread, the [Activity] attribute,
// and the application's Context.
using System;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }

        internal void Launch()
        {
            OnCreate(null);
            OnResume();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
    }

    public static class Application
    {
        public static Context Context { get; } = new Context();
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity { }
}
