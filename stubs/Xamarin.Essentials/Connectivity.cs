// Stand-in for Xamarin.Essentials.Connectivity: reports the network that the device stand-in
// sets with SetNetwork; Internet over WiFi until it says otherwise.
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles { get; private set; } = new[] { ConnectionProfile.WiFi };

        public static void SetNetwork(NetworkAccess access, params ConnectionProfile[] profiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = profiles;
        }
    }
}
