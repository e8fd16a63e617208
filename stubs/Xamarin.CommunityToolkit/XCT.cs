// Stand-in for Xamarin.CommunityToolkit's XCT initializer and the Extensions namespace that the
// app imports: nothing to set up away from a phone.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init() { }
    }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    static class Nothing { }
}
