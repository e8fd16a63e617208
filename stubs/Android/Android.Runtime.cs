// Stand-in for Mono.Android's Android.Runtime.ResourceIdManager: resource ids here are the generated constants as they are.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}
