/*
 * Starts a test server on a free port and logs a simulated phone in as "Demo" in a fresh home. It
 * then checks the six stored login preferences and that relaunching in the same home skips the
 * login page and opens on the tabs. The server is stopped in finally, even when an assertion
 * fails.
 */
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
                    phone.LogIn("Demo").WaitFor("tabs:");
                }
                // The six login preferences, the user name as the server spells it.
                Assert.Equal("demo,demo-apikey,Demo User,Demo,demo@example.com,u1", Device.StoredLogin(home));
                // A second device on the same home reads the stored login, so it goes straight to
                // the tabs, with the first tab marked by *.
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
