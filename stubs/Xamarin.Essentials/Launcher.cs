// Stand-in for Xamarin.Essentials.Launcher: prints the address that a phone would open.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine($"Launcher: {uri.AbsoluteUri}");
            return Task.CompletedTask;
        }
    }
}
