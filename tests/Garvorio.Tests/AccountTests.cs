using System;
using System.Linq;
using GarvorioServer;
using Xunit;

namespace Garvorio.Tests
{
    /// <summary>Register, login errors, log out, delete account, theme (start and login are StartTest).</summary>
    public sealed class AccountTests : ServerTests
    {
        /// <summary>
        /// Demo is what StoredLogin gives for the logged-in demo user, in the order username,
        /// apikey, name, firstname, email, userid; None is the same six fields all absent, which is
        /// five commas.
        /// </summary>
        const string Demo = "demo,demo-apikey,Demo User,Demo,demo@example.com,u1", None = ",,,,,";

        /// <summary>
        /// Reads the server's own user list, not the app, so a test can tell a deletion done on the
        /// server from one only shown on the phone.
        /// </summary>
        bool OnServer(string username) { lock (server.Data) return server.Data.Users.Any(u => u.Username == username); }

        /// <summary>
        /// Opens tab 5 once the tabs show and returns when its Delete Account button is listed; the
        /// Log out button is tapped on the same page.
        /// </summary>
        static void About(Device phone)
        {
            phone.WaitFor("tabs:");
            phone.Do("tab 5");
            phone.WaitFor("button Delete Account");
        }

        // From the login page: Register, the three fields typed, Register.
        static void Register(Device phone, string username, string password, string email)
        {
            // Number reads the latest screen, so each field's number is looked up on the page
            // showing at that moment.
            phone.Do($"tap {phone.Number("button Register")}");
            phone.WaitFor("page: RegistrationPage");
            phone.Do($"type {phone.Number("\"Username\"")} {username}");
            phone.Do($"type {phone.Number("\"Password\"")} {password}");
            phone.Do($"type {phone.Number("\"Email\"")} {email}");
            phone.Do($"tap {phone.Number("button Register")}");
        }

        [Fact]
        public void RegisterLeadsToTheTabsWithTheUserOnTheServerAndStored()
        {
            using (var phone = new Device(home, server.Port))
            {
                phone.WaitFor("page: LoginPage");
                Register(phone, "Bob", "bobpass", "Bob@Example.COM");
                // Registering leads straight to the tabs, with Public Models as tab 1, and needs
                // no separate login.
                Assert.Contains("tabs: 1 Public Models*", phone.WaitFor("tabs:"));
            }
            lock (server.Data)
            {
                // The name and email were typed with capitals but are expected lowercase both here
                // and in the stored preferences, and the stored userid and apikey must be the ones
                // the server made.
                var bob = server.Data.Users.Single(u => u.Username == "bob");
                var prefs = Device.Preferences(home);
                Assert.Equal(("bob", "bob@example.com", bob.Id, bob.Apikey), (prefs["username"], prefs["email"], prefs["userid"], prefs["apikey"]));
            }
        }

        [Fact]
        public void LogOutForgetsTheLoginAcrossARestart()
        {
            using (var phone = new Device(home, server.Port))
            {
                phone.LogIn();
                About(phone);
                phone.Do($"tap {phone.Number("button Log out")}");
                phone.WaitFor("page: LoginPage");
            }
            // After the first device quits, None means logging out removed all six login
            // preferences.
            Assert.Equal(None, Device.StoredLogin(home));
            using (var phone = new Device(home, server.Port))
            {
                // A restart on the same home must land on the login page and never show the tabs.
                Assert.DoesNotContain("tabs:", phone.WaitFor("page: LoginPage"));
                // The next user, at once: her own lists, not the ones stored for demo.
                phone.LogIn("alice", "alice123").WaitFor("tabs:");
                phone.Do("tab 3");
                Assert.DoesNotContain("Alice's Shared Detector", phone.WaitFor("no one has shared a model with you"));
            }
        }

        [Fact]
        public void DeleteAccountRemovesTheUserAndLogsOut()
        {
            using (var phone = new Device(home, server.Port))
            {
                phone.LogIn();
                About(phone);
                phone.Do($"tap {phone.Number("button Delete Account")}");
                phone.WaitFor("alert: Delete account");
                phone.Do("answer Yes");
                phone.WaitFor("page: LoginPage");
                // This is checked while the phone still runs, so the deletion must have reached
                // the server by the time the login page shows.
                Assert.False(OnServer("demo"));
                Assert.Equal(None, Device.StoredLogin(home));
                phone.LogIn();
                // Logging in as demo again fails because the user no longer exists on the server.
                Assert.Contains("page: LoginPage", phone.WaitFor("Login failed"));
            }
        }

        [Fact]
        public void ThemeDarkAppliesTheDarkResourcesAndLightBringsThemBack()
        {
            using var phone = new Device(home, server.Port);
            // The login page already carries theme resources, so both switches are checked without
            // logging in.
            Assert.Contains("resources: LightTheme", phone.WaitFor("page: LoginPage"));
            phone.Do("theme dark");
            phone.WaitFor("resources: DarkTheme");
            phone.Do("theme light");
            phone.WaitFor("resources: LightTheme");
        }

        [Fact]
        public void LoginAndRegistrationErrorsStayOnTheirPage()
        {
            using (var phone = new Device(home, server.Port))
            {
                phone.WaitFor("page: LoginPage");
                int user = phone.Number("\"Username\""), password = phone.Number("\"Password\""), logIn = phone.Number("button Log In");
                // Log In is enabled only while both fields hold text: the user alone leaves it
                // disabled, adding a password enables it (the line ends right after its name), and
                // clearing the user disables it again.
                Assert.Contains("button Log In (disabled)", phone.Do($"type {user} demo"));
                Assert.Contains("button Log In\n", phone.Do($"type {password} wrong"));
                Assert.Contains("button Log In (disabled)", phone.Do($"type {user} "));
                phone.Do($"type {user} demo");
                phone.Do($"tap {logIn}");
                Assert.Contains("page: LoginPage", phone.WaitFor("Login failed. / Please check your username and password."));

                // Registering the taken name demo must fail and keep RegistrationPage.
                Register(phone, "demo", "other", "other@example.com");
                Assert.Contains("page: RegistrationPage", phone.WaitFor("Registration failed. / Please try again."));
            }
            lock (server.Data)
                Assert.Equal(new[] { "demo", "alice" }, server.Data.Users.Select(u => u.Username));
            // No login succeeded, so nothing was stored.
            Assert.Equal(None, Device.StoredLogin(home));
        }

        [Fact]
        public void DeleteAccountAnsweredNoOrRefusedLeavesAllAsItWas()
        {
            using (var phone = new Device(home, server.Port))
            {
                phone.LogIn();
                About(phone);
                phone.Do($"tap {phone.Number("button Delete Account")}");
                phone.WaitFor("alert: Delete account");
                // Answering No returns to AboutPage at once, with the user kept on the server and
                // the login still stored.
                Assert.Contains("page: AboutPage", phone.Do("answer No"));
                Assert.True(OnServer("demo"));
                Assert.Equal(Demo, Device.StoredLogin(home));

                // The server refuses (the key was revoked): the app stays logged in.
                lock (server.Data)
                    server.Data.Users.Single(u => u.Username == "demo").Apikey = "revoked";
                phone.Do($"tap {phone.Number("button Delete Account")}");
                phone.WaitFor("alert: Delete account");
                // Yes now ends on AboutPage and not LoginPage, because the server refused the
                // deletion made with the revoked key.
                Assert.Contains("page: AboutPage", phone.Do("answer Yes"));
                Assert.True(OnServer("demo"));
                // The stored login, old apikey included, is left untouched after the refusal.
                Assert.Equal(Demo, Device.StoredLogin(home));
            }
            // Restarting on the same home goes straight to the tabs, so the kept login still opens
            // the app.
            using (var phone = new Device(home, server.Port))
                phone.WaitFor("tabs:");
        }
    }
}
