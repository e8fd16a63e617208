// Install a model on the phone, update it, switch phone/server, classify and detect on the phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GarvorioServer;
using SkiaSharp;
using Xunit;
using Inference = Garvorio.Models.Inference;
using InferenceItem = Garvorio.Models.InferenceItem;

namespace Garvorio.Tests
{
    /// <summary>
    /// Installed models are files in the documents directory named by version id; the preference
    /// "&lt;id&gt;-installed" holds that version, and "&lt;id&gt;" is True while the model runs on
    /// the phone. ServerInferences at zero shows that a prediction ran locally.
    /// </summary>
    public sealed class PhoneModelsTests : ServerTests
    {
        // The app started again on the same phone, still logged in; the installed classifier set to the server.
        Device Restart()
        {
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                phone.Install("Colour Classifier");
                // Tapping Use remote sets m1 to the server before the phone closes, so the
                // restarted app finds an installed model that is set to the server.
                Assert.Contains("toolbar: [1] Use local", phone.Do($"tap {phone.Number("Use remote")}"));
            }
            // A second Device on the same home starts without logging in; it returns once the list
            // shows Colour Detector, and the caller disposes it.
            var again = new Device(home, server.Port);
            again.WaitFor("Colour Detector");
            return again;
        }

        // A 200x200 white picture with the coloured squares given as (colour, left, top, right, bottom).
        string Picture(params (SKColor colour, int l, int t, int r, int b)[] squares) =>
            Device.Picture(home, 200, 200, squares.Select(s => (s.colour, new SKRect(s.l, s.t, s.r, s.b))).ToArray());

        /// <summary>
        /// Reads the preferences afresh on each access, so values reflect the latest write.
        /// </summary>
        Dictionary<string, string> Prefs => Device.Preferences(home);
        /// <summary>
        /// Sorted file names, so comparisons against arrays don't depend on directory order.
        /// </summary>
        string[] Files => Directory.GetFiles(Device.Documents(home)).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        int ServerInferences { get { lock (server.Data) return server.Data.Inferences.Count; } }

        [Fact]
        public void InstallDownloadsTheActiveVersionAndSwitchesToThePhone()
        {
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                Assert.Contains("toolbar: [1] Install", phone.OpenModel("Colour Classifier"));
                // Installing switches the model to the phone, so the toolbar then offers "Use
                // remote" and the button shows U+F3CD.
                phone.Do($"tap {phone.Number("Install")}");
                var screen = phone.WaitFor("toolbar: [1] Use remote");
                Assert.Contains("button U+F3CD", screen); // MobileAlt
            }
            // Only the active version's model and label files are downloaded.
            Assert.Equal(new[] { "mv11.tflite", "mv11.txt" }, Files);
            Assert.Equal("mv11", Prefs["m1-installed"]);
            // "True" under m1 records that m1 now runs on the phone.
            Assert.Equal("True", Prefs["m1"]);
        }

        [Fact]
        public void InstallOnMobileDataAsksFirstAndNoLeavesItUninstalled()
        {
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                // "network cellular" puts the phone on mobile data, so installing asks before it
                // downloads.
                phone.Do("network cellular");
                phone.OpenModel("Colour Detector");
                phone.Do($"tap {phone.Number("Install")}");
                phone.WaitFor("alert: No wifi");
                // Answering No leaves the page at Install, with no files downloaded and no install
                // key written.
                Assert.Contains("toolbar: [1] Install", phone.Do("answer No"));
                Assert.Empty(Files);
                Assert.DoesNotContain("m2-installed", Prefs.Keys);
                // The download button asks the same question; answering Yes installs the model.
                phone.Do($"tap {phone.Number("U+F019")}"); // the download button
                phone.WaitFor("alert: No wifi");
                phone.Do("answer Yes");
                phone.WaitFor("toolbar: [1] Use remote");
                // Once installed, Use remote switches straight to the server with no question.
                Assert.Contains("toolbar: [1] Use local", phone.Do($"tap {phone.Number("Use remote")}")); // installed: a switch, no question
            }
            // A detector's files are the .tflite model and a .names label file.
            Assert.Equal(new[] { "mv21.names", "mv21.tflite" }, Files);
            Assert.Equal("mv21", Prefs["m2-installed"]);
        }

        [Fact]
        public void UpdateDownloadsTheNewActiveVersionAndRemovesTheOldOne()
        {
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                phone.Install("Colour Classifier");
                // Moving m1's active version to mv12 on the server makes the installed mv11 out of
                // date once the list is refreshed.
                lock (server.Data)
                    server.Data.Models.Single(m => m.Id == "m1").ActiveVersionId = "mv12";
                phone.Do("back");
                phone.Do("refresh");
                // An out-of-date install shows Update ahead of Use remote.
                Assert.Contains("toolbar: [1] Update  [2] Use remote", phone.OpenModel("Colour Classifier"));
                phone.Do($"tap {phone.Number("Update")}");
                phone.WaitFor("toolbar: [1] Use remote");
                // The blue picture is classified on the phone with the new version; the server
                // stays at zero inferences.
                phone.Gallery(Picture((SKColors.Blue, 20, 20, 180, 180)), "blue");
            }
            // The update removed mv11's files and kept only mv12's.
            Assert.Equal(new[] { "mv12.tflite", "mv12.txt" }, Files);
            Assert.Equal("mv12", Prefs["m1-installed"]);
            Assert.Equal(0, ServerInferences);
        }

        [Fact]
        public void SwitchTogglesPhoneAndServerClearsTheResultAndIsRememberedPerModel()
        {
            var red = Picture((SKColors.Red, 20, 20, 180, 180));
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                // Both models are installed, so the end of the test can show that each keeps its
                // own phone/server choice.
                phone.Install("Colour Detector");
                phone.Do("back");
                phone.Install("Colour Classifier");
                phone.Gallery(red, "red");
                Assert.Equal(0, ServerInferences);

                // Switching to the server clears the prediction on screen and swaps the button to
                // U+F0C2.
                var screen = phone.Do($"tap {phone.Number("Use remote")}");
                Assert.Contains("toolbar: [1] Use local", screen);
                Assert.Contains("button U+F0C2", screen); // Cloud
                Assert.DoesNotContain("Prediction:  red", screen);
                phone.Gallery(red, "red");
                // The same picture now reaches the server, which records one inference.
                Assert.Equal(1, ServerInferences);

                // Tapping the U+F0C2 button switches back to the phone and again clears the
                // result; tapping U+F3CD then goes back to the server.
                screen = phone.Do($"tap {phone.Number("U+F0C2")}");
                Assert.Contains("toolbar: [1] Use remote", screen);
                Assert.DoesNotContain("Prediction:  red", screen);
                Assert.Contains("toolbar: [1] Use local", phone.Do($"tap {phone.Number("U+F3CD")}"));

                phone.Do("back");
                // The detector is still on the phone and the classifier on the server, so the
                // choice is kept for each model separately.
                screen = phone.OpenModel("Colour Detector");
                Assert.Contains("toolbar: [1] Use remote", screen);
                Assert.Contains("button U+F3CD", screen);
                phone.Do("back");
                screen = phone.OpenModel("Colour Classifier");
                Assert.Contains("toolbar: [1] Use local", screen);
                Assert.Contains("button U+F0C2", screen);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClassifyOnThePhoneStoresTheInferenceAndItsPictureUnlessPrivate(bool privacy)
        {
            // PrivacyEnabled is set on the server before login, so the phone receives it with the
            // model list.
            lock (server.Data)
                server.Data.Models.Single(m => m.Id == "m1").PrivacyEnabled = privacy;
            var green = Picture((SKColors.Lime, 20, 20, 180, 180));
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                phone.Install("Colour Classifier");
                phone.Gallery(green, "green");
            }
            Assert.Equal(0, ServerInferences);
            // A local phone inference row records the installed version, the user and a non-empty
            // time.
            var inference = Device.Rows<Inference>(home).Single(i => i.ModelId == "m1");
            Assert.Equal("mv11", inference.ModelVersionId);
            Assert.Equal("u1", inference.UserId);
            Assert.False(string.IsNullOrEmpty(inference.InferenceTime));
            // Pictures the phone keeps for its inferences are PNG files in the Share directory.
            var pictures = Directory.GetFiles(Device.Share(home), "*.png");
            if (privacy)
            {
                // With privacy on, the row keeps only the flag: no prediction, no name and no
                // picture saved.
                Assert.True(inference.PrivacyEnabled);
                Assert.Null(inference.Prediction);
                Assert.Null(inference.Name);
                Assert.Empty(pictures);
            }
            else
            {
                Assert.Equal("green", inference.Prediction);
                Assert.InRange(inference.Confidence, 0.5, 1); // a share, as the server's
                var saved = Assert.Single(pictures);
                // The saved copy is named by the inference's StorageName.
                Assert.Equal(inference.StorageName, Path.GetFileName(saved));
                // A second copy goes to the Pictures folder, and its name without extension is the
                // inference's Name.
                var gallery = Directory.GetFiles(Path.Combine(home, "Pictures")).Single();
                Assert.Equal(Path.GetFileNameWithoutExtension(gallery), inference.Name);
                // The stored picture is the picked file byte for byte.
                Assert.Equal(File.ReadAllBytes(green), File.ReadAllBytes(saved));
            }
        }

        [Fact]
        public void DetectOnThePhoneDrawsOneBoxPerColouredRegionAndStoresItsItems()
        {
            // A red square at [10,80]x[10,80] and a blue one at [120,190]x[110,190] on the 200x200
            // picture.
            var picture = Picture((SKColors.Red, 10, 10, 80, 80), (SKColors.Blue, 120, 110, 190, 190));
            string canvas;
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                phone.Install("Colour Detector");
                // The screen lists detections as "label: count /"; the stored prediction uses
                // newlines instead.
                var screen = phone.Gallery(picture, "red: 1 / blue: 1 /");
                canvas = Regex.Match(screen, @"canvas (\S+\.png)").Groups[1].Value;
            }
            Assert.Equal(0, ServerInferences);
            // Each box's stroke sticks out past the right edge of its square, where the picture is white.
            using (var png = SKBitmap.Decode(canvas))
            {
                // Coordinates are fractions of the 200-pixel picture scaled to the PNG's size:
                // red's right edge at 80/200 = 0.4 plus one pixel, at its middle row 45/200 =
                // 0.225; blue's right edge at 190/200 = 0.95, at its middle row 150/200 = 0.75.
                Assert.Equal(SKColors.Red, png.GetPixel((int)(0.4 * png.Width) + 1, (int)(0.225 * png.Height)));
                Assert.Equal(SKColors.Blue, png.GetPixel((int)(0.95 * png.Width) + 1, (int)(0.75 * png.Height)));
            }
            var inference = Device.Rows<Inference>(home).Single(i => i.ModelId == "m2");
            // One "label: count" line per label, each ending in a newline.
            Assert.Equal("red: 1\nblue: 1\n", inference.Prediction);
            Assert.Equal("mv21", inference.ModelVersionId);
            // One InferenceItem per box, linked to its inference by InferenceId.
            var items = Device.Rows<InferenceItem>(home).Where(i => i.InferenceId == inference.Id).ToList();
            Assert.Equal(new[] { "blue", "red" }, items.Select(i => i.Prediction).OrderBy(p => p));
        }

        [Fact]
        public void AfterARestartTheSwitchToThePhonePredictsWithTheInstalledModel()
        {
            using (var phone = Restart())
            {
                phone.OpenModel("Colour Classifier");
                // After the restart, tapping U+F0C2 switches m1 from the server to the phone.
                Assert.Contains("toolbar: [1] Use remote", phone.Do($"tap {phone.Number("U+F0C2")}"));
                phone.Gallery(Picture((SKColors.Red, 20, 20, 180, 180)), "red");
            }
            Assert.Equal(0, ServerInferences);
        }

        [Fact]
        public void OfflineAnInstalledModelStillPredictsOnThePhoneEvenWhenSetToTheServer()
        {
            using (var phone = Restart())
            {
                // The network goes off while m1 is installed but set to the server.
                phone.Do("network none");
                var screen = phone.OpenModel("Colour Classifier");
                // An installed model stays usable offline, so the page shows Offline with no
                // disabled button.
                Assert.Contains("toolbar: [1] Offline", screen);
                Assert.DoesNotContain("(disabled)", screen);
                phone.Gallery(Picture((SKColors.Red, 20, 20, 180, 180)), "red");
            }
            Assert.Equal(0, ServerInferences);
            // "False" under m1 remains, so predicting on the phone while offline does not change
            // the stored server choice.
            Assert.Equal("False", Prefs["m1"]);
            var inference = Device.Rows<Inference>(home).Single(i => i.ModelId == "m1");
            Assert.Equal(("red", "mv11"), (inference.Prediction, inference.ModelVersionId));
        }
    }
}
