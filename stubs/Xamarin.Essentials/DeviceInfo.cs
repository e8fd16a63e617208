// Stand-in for Xamarin.Essentials.DeviceInfo and AppInfo: the stand-in device is a physical
// Android phone running this app.
namespace Xamarin.Essentials
{
    public enum DeviceType { Unknown, Physical, Virtual }

    public static class DeviceInfo
    {
        public static string Platform => "Android";
        public static string Idiom => "Phone";
        public static DeviceType DeviceType => DeviceType.Physical;
        public static string Manufacturer => "Stand-in";
        public static string Model => "Text screen";
        public static string VersionString => "11";
    }

    public static class AppInfo
    {
        public static string Name => "GarvoRio";
        public static string VersionString => "1.0";
        public static string BuildString => "1";
    }
}
