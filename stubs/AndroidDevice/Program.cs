// Stand-in for an Android phone: gives the app its own storage (HOME, first argument, else a folder under the
// temp directory), starts the app's launcher activity as Android does, then runs the text screen on the
// standard input and output.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Xamarin.Forms.Platform.Android;

static class Program
{
    static void Main(string[] args)
    {
        var home = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "garvorio-device"));
        Environment.SetEnvironmentVariable("HOME", home);
        foreach (var variable in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DOCUMENTS_DIR", "XDG_PICTURES_DIR" })
            Environment.SetEnvironmentVariable(variable, null);
        // .NET answers an empty path for a special folder that does not exist yet.
        foreach (var folder in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures })
            Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create);

        var launcher = Assembly.Load("GarvorioDroid").GetTypes()
            .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        UiThread.Current.Invoke(() =>
        {
            Application.Context.StartActivity(new Intent(Application.Context, launcher));
            return 0;
        });
        TextScreen.Run(Console.In, Console.Out);
    }
}
