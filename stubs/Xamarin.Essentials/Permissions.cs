// Stand-in for Xamarin.Essentials.Permissions: the stand-in device grants every permission asked.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission { }

        public class Camera : BasePermission { }

        public class Photos : BasePermission { }

        /// <summary>
        /// Always Granted here; Xamarin.Essentials reports the device's actual status.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);
    }
}
