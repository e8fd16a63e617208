using GarvorioServer;
using Xunit;

namespace Garvorio.Tests
{
    public class StartTest
    {
        [Fact]
        public void OpensOnTheLoginPageThenOnTheTabsOnceLoggedIn()
        {
            var server = Server.Start(Device.FreePort());
            try
            {
                var home = Device.NewHome();
                using (var phone = new Device(home, server.Port))
                {
                    phone.LogIn().WaitFor("tabs:");
                }
                using (var phone = new Device(home, server.Port))
                    Assert.Contains("tabs: 1 Public Models* | 2 My Models | 3 Shared with me | 4 Datasets | 5 About", phone.WaitFor("tabs:"));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
