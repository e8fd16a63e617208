// Stand-in for Mono.Android's Android.OS.Bundle (an activity's saved state; the device never restores one).
namespace Android.OS
{
    public sealed class Bundle { }
}
