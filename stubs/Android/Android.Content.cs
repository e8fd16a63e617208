// Stand-in for Mono.Android's Android.Content: a Context that starts activities, and the Intent naming one.
using System;

namespace Android.Content
{
    public class Context
    {
        public void StartActivity(Intent intent) =>
            ((Android.App.Activity)Activator.CreateInstance(intent.ActivityType)).Launch();
    }

    public class Intent
    {
        public Intent(Context packageContext, Type type) => ActivityType = type;
        public Type ActivityType { get; }
    }
}
