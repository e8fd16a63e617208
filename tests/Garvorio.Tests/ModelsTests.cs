// Model lists, model migration, the model page, classification and detection on the server, actions on a prediction.
using System;
using System.IO;
using System.Linq;
using GarvorioServer;
using SkiaSharp;
using Xunit;

namespace Garvorio.Tests
{
    /// <summary>
    /// Each test drives a simulated phone against the test server in server, with home as the
    /// phone's storage directory; every read or change of server.Data here takes its lock first.
    /// </summary>
    public sealed class ModelsTests : ServerTests
    {
        string Logo(string id) => $"image http://127.0.0.1:{server.Port}/api/v1/models/{id}/download/logo";

        // A white picture of the canvas's size (one pixel per view unit) with the squares given as (colour, left, top, size).
        string Picture(params (SKColor colour, int x, int y, int size)[] squares) =>
            Device.Picture(home, 360, 267, squares.Select(s => (s.colour, SKRect.Create(s.x, s.y, s.size, s.size))).ToArray());

        /// <summary>
        /// Tab 1 shows the public models as "logo | name | description" lines, tab 2 the user's own
        /// and tab 3 those shared with the user; Online Colour Classifier's line carries
        /// garvorio_placeholder.png instead of a server logo.
        /// </summary>
        [Fact]
        public void ListsShowTheServersModelsPerTabRefreshAddsNewOnesAndOfflineKeepsThem()
        {
            // The using block closes the phone before its database is read at the end of the test,
            // so the rows checked there are what the app stored.
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                var screen = phone.Screen;
                Assert.Contains($"{Logo("m1")} | Colour Classifier | Tells whether a picture is mostly red, green or blue.", screen);
                Assert.Contains($"{Logo("m2")} | Colour Detector |", screen);
                Assert.Contains("image garvorio_placeholder.png | Online Colour Classifier |", screen);
                // The private and the shared models must not leak into the public tab.
                Assert.DoesNotContain("Demo Private Classifier", screen);
                Assert.DoesNotContain("Shared Detector", screen);
                phone.Do("tab 2");
                Assert.Contains("Demo Private Classifier", phone.WaitFor("Online Colour Classifier"));
                // Each list row renders as a line containing "] item: ", so counting those lines
                // counts rows: exactly two own models on tab 2.
                Assert.Equal(2, phone.Screen.Split('\n').Count(l => l.Contains("] item: ")));
                phone.Do("tab 3");
                Assert.Contains($"{Logo("m4")} | Alice's Shared Detector | Alice's colour detector, shared with demo.", phone.WaitFor("Shared Detector"));
                // Exactly one model is shared with demo on tab 3.
                Assert.Equal(1, phone.Screen.Split('\n').Count(l => l.Contains("] item: ")));

                phone.Do("tab 1");
                // A new public model m9 is added on the server and reuses m1's labels; after a
                // refresh it must appear, with the placeholder image as its logo.
                lock (server.Data)
                {
                    var m1 = server.Data.Models.Single(m => m.Id == "m1");
                    server.Data.Models.Add(new GarvorioServer.Model { Id = "m9", Name = "Fresh Model", Description = "New on the server.", Public = true, UserId = "u2", ActiveVersionId = "mv91", Kind = "classification", Labels = m1.Labels });
                }
                phone.Do("refresh");
                Assert.Contains("image garvorio_placeholder.png | Fresh Model | New on the server.", phone.WaitFor("Fresh Model"));

                // Deleting m1 and m9 on the server and then cutting the network checks that an
                // offline refresh keeps the list already shown instead of emptying it.
                lock (server.Data)
                    server.Data.Models.RemoveAll(m => m.Id == "m1" || m.Id == "m9");
                phone.Do("network none");
                screen = phone.Do("refresh");
                Assert.Contains("Colour Classifier", screen);
                Assert.Contains("Fresh Model", screen);
            }
            // The local Models table still holds all six models, m1 and m9 included, so removals
            // on the server did not delete local rows.
            Assert.Equal(new[] { "m1", "m2", "m3", "m4", "m5", "m9" }, Device.Rows<Models.Model>(home).Select(m => m.Id).OrderBy(i => i));
        }

        /// <summary>
        /// User u7 owns nothing and every model is made private, so each of the three tabs must
        /// show its empty-list sentence.
        /// </summary>
        [Fact]
        public void AUserWithoutModelsSeesEachListsEmptySentence()
        {
            lock (server.Data)
            {
                server.Data.Users.Add(new User { Id = "u7", Username = "eve", Password = "eve123", Apikey = "eve-apikey", Name = "Eve", Firstname = "Eve" });
                server.Data.Models.ForEach(m => m.Public = false);
            }
            // The third argument is the text awaited after login, here the public tab's empty
            // sentence; eve's credentials follow it.
            using var phone = Device.LoggedIn(home, server.Port, "There are no public models at the moment.", "eve", "eve123");
            phone.Do("tab 2");
            phone.WaitFor("You don't seem to have any models of your own yet.");
            phone.Do("tab 3");
            // The shared tab renders no row at all, only its sentence.
            Assert.DoesNotContain("] item: ", phone.WaitFor("Unfortunately, no one has shared a model with you so far..."));
        }

        [Fact]
        public void MigrationMovesModelFilesNamedByIdToTheActiveVersionOnceAndInstallsThem()
        {
            // Model files live in the phone's documents directory, which the file checks below
            // list.
            var docs = Device.Documents(home);
            // First run: the models reach the database after the first appearance, so nothing is migrated yet.
            using (Device.LoggedIn(home, server.Port)) { }
            // After the first run no models_migrated preference exists yet.
            Assert.DoesNotContain("models_migrated", Device.Preferences(home).Keys);
            // Plants files named by model id: .tflite and .txt for both m1 and m2; the next start
            // must rename them after the active versions mv11 and mv21.
            foreach (var (name, text) in new[] { ("m1.tflite", "{\"input\":[1,3,224,224],\"outputs\":1}"), ("m1.txt", "red\ngreen\nblue\n"),
                ("m2.tflite", "{\"input\":[1,320,320,3],\"outputs\":3}"), ("m2.txt", "red\ngreen\nblue\n") })
                File.WriteAllText(Path.Combine(docs, name), text);
            // A new Device on the same home is a second start that skips login, now with the
            // models already in the database.
            using (var phone = new Device(home, server.Port))
            {
                phone.WaitFor("Colour Detector");
                // The id-named files are gone: m1's pair became mv11.*, while m2's label file
                // became mv21.names.
                Assert.Equal(new[] { "mv11.tflite", "mv11.txt", "mv21.names", "mv21.tflite" }, Directory.GetFiles(docs).Select(Path.GetFileName).OrderBy(f => f));
                // The detector's label file keeps its content through the rename.
                Assert.Equal("red\ngreen\nblue\n", File.ReadAllText(Path.Combine(docs, "mv21.names")));
                var prefs = Device.Preferences(home);
                // Migration stores its flag and, for each model, the installed version id under
                // the key "<id>-installed".
                Assert.Equal(("True", "mv11", "mv21"), (prefs["models_migrated"], prefs["m1-installed"], prefs["m2-installed"]));
                // Installed: the page offers the phone and the server, not installing.
                var page = phone.OpenModel("Colour Classifier");
                Assert.Contains("toolbar: [1] Use local", page);
                Assert.Contains("button U+F0C2", page);
                Assert.DoesNotContain("U+F019", page);
            }
            // Once migrated, files named by id stay as they are.
            File.WriteAllText(Path.Combine(docs, "m1.txt"), "old");
            // A third start on the same home; the checks that follow show the migration does not
            // run again.
            using (var phone = new Device(home, server.Port))
                phone.WaitFor("Colour Detector");
            // The m1.txt written after migration survives, so the set flag stops a second
            // migration.
            Assert.True(File.Exists(Path.Combine(docs, "m1.txt")));
        }

        [Fact]
        public void ModelPageShowsNameDescriptionAndTheButtonsForItsState()
        {
            // Clearing m2's Config checks that a detector without label colours still gets a
            // working page.
            lock (server.Data)
                server.Data.Models.Single(m => m.Id == "m2").Config = null; // a detector without label colours
            using var phone = Device.LoggedIn(home, server.Port);
            var page = phone.OpenModel("Colour Classifier");
            // An installable classifier that is not installed shows Install, the Camera and
            // Gallery buttons and the U+F019 download button, but not U+F0C2.
            foreach (var line in new[] { "toolbar: [1] Install", Logo("m1"), "Colour Classifier", "Tells whether a picture is mostly red, green or blue.", "] button Camera", "] button Gallery", "] button U+F019" })
                Assert.Contains(line, page);
            Assert.DoesNotContain("U+F0C2", page);
            phone.Do("back");
            // A model that cannot be installed shows "Online only" and U+F0C2 in place of the
            // download button, and while online nothing on its page is disabled.
            page = phone.OpenModel("Online Colour Classifier");
            Assert.Contains("toolbar: [1] Online only", page);
            Assert.Contains("] button U+F0C2", page);
            Assert.DoesNotContain("U+F019", page);
            Assert.DoesNotContain("(disabled)", page);
            // Tapping toolbar item 1 only explains the state in an alert, which is dismissed
            // before going back.
            Assert.Contains("alert: Online only - You cannot install this model to use it offline.", phone.Do("tap 1"));
            phone.Do("answer OK");
            phone.Do("back");
            // The detector whose Config was cleared still offers Install.
            Assert.Contains("toolbar: [1] Install", phone.OpenModel("Colour Detector"));
        }

        [Fact]
        public void OfflineTheModelPageDisablesPredictionsOfModelsNotInstalled()
        {
            using var phone = Device.LoggedIn(home, server.Port);
            // "network none" takes the phone offline before any page opens.
            phone.Do("network none");
            var page = phone.OpenModel("Colour Classifier");
            Assert.Contains("toolbar: [1] Offline", page);
            // With no installed copy and no network, predictions are disabled.
            Assert.Contains("button Gallery (disabled)", page);
            Assert.Contains("alert: No connection - Go online to use and/or install the model", phone.Do("tap 1"));
            phone.Do("answer OK");
            phone.Do("back");
            page = phone.OpenModel("Online Colour Classifier");
            // An online-only model says "Connection needed" offline, and its Gallery button is
            // disabled as well.
            Assert.Contains("toolbar: [1] Connection needed", page);
            Assert.Contains("button Gallery (disabled)", page);
        }

        [Fact]
        public void GalleryClassifiesOnTheServer()
        {
            using var phone = Device.LoggedIn(home, server.Port);
            phone.OpenModel("Colour Classifier");
            // A red 280-pixel square on the 360x267 white canvas makes the picture mostly red;
            // Gallery returns the screen once "red" shows.
            var screen = phone.Gallery(Picture((SKColors.Red, 40, 30, 280)), "red");
            var inf = ServerInference();
            // With m1 not installed, the prediction runs on the server, which records one
            // inference for m1 by demo (u1).
            Assert.Equal(("m1", "u1", "red"), (inf.ModelId, inf.UserId, inf.Prediction));
            // The two spaces after "Confidence:" match the rendered line; the value shown must
            // equal the one the server stored.
            Assert.Contains($"Confidence:  {inf.Confidence}", screen);
            Assert.Contains("] button Action", screen);
        }

        /// <summary>
        /// Runs once with m2's own Config, which gives green its colour, and once with a Config
        /// naming only red; r, g, b is the stroke colour expected around the green square in each
        /// case.
        /// </summary>
        [Theory]
        [InlineData(true, 0, 255, 0)]
        // A label without a colour in the Config gets its box drawn in blue.
        [InlineData(false, 0, 0, 255)]
        public void GalleryDetectsOnTheServerAndDrawsEachBoxInItsLabelsColour(bool greenInConfig, byte r, byte g, byte b)
        {
            // Replacing the Config with one that lists only red leaves the label green without a
            // colour.
            if (!greenInConfig)
                lock (server.Data)
                    server.Data.Models.Single(m => m.Id == "m2").Config = "{\"Colors\":{\"red\":\"#FF0000\"}}";
            using var phone = Device.LoggedIn(home, server.Port);
            phone.OpenModel("Colour Detector");
            // A red 80-pixel square at (40,60) and a green one at (220,120); the call waits for
            // "red: 1", and the same screen must also show "green: 1".
            var screen = phone.Gallery(Picture((SKColors.Red, 40, 60, 80), (new SKColor(0, 255, 0), 220, 120, 80)), "red: 1");
            Assert.Contains("green: 1", screen);
            Assert.Contains("] button Action", screen);
            // The canvas line holds the drawn PNG's path after its 7-character "canvas " prefix.
            var png = screen.Split('\n').Single(l => l.StartsWith("canvas ")).Substring(7).Trim();
            using var canvas = SKBitmap.Decode(png);
            // (180,20) lies outside both squares and stays white; (80,100) lies inside red's
            // [40,120]x[60,140]; (260,160) lies inside green's [220,300]x[120,200].
            Assert.Equal((SKColors.White, SKColors.Red, new SKColor(0, 255, 0)), (canvas.GetPixel(180, 20), canvas.GetPixel(80, 100), canvas.GetPixel(260, 160)));
            // The strokes just outside each square: red from the Config, green from the Config or the blue default.
            Assert.Equal(SKColors.Red, canvas.GetPixel(80, 58));
            // (260,118) lies two pixels above green's top edge at 120.
            Assert.Equal(new SKColor(r, g, b), canvas.GetPixel(260, 118));
            // (301,160) lies one pixel right of green's right edge at 300.
            Assert.Equal(new SKColor(r, g, b), canvas.GetPixel(301, 160));
        }

        [Fact]
        public void AFailedPredictionStopsTheIndicatorAndSaysSo()
        {
            using var phone = Device.LoggedIn(home, server.Port);
            phone.OpenModel("Colour Detector");
            // m2 is removed only after its page opened, so the page still offers it while the
            // server request that follows fails.
            lock (server.Data)
                server.Data.Models.RemoveAll(m => m.Id == "m2"); // the server no longer has it
            // "photo" sets the picture the phone's picker returns; tapping the Gallery button by
            // its number then starts the prediction.
            phone.Do("photo " + Picture((SKColors.Red, 40, 60, 80)));
            phone.Do($"tap {phone.Number("button Gallery")}");
            // The same screen that shows the failure alert must no longer show a running activity
            // indicator.
            Assert.DoesNotContain("activity indicator running", phone.WaitFor("alert: Prediction failed - Please try again."));
        }

        [Fact]
        public void ActionsOpenGoogleAndWikipediaShowTheCustomAlertAndReportAWrongPrediction()
        {
            using var phone = Device.LoggedIn(home, server.Port);
            phone.OpenModel("Colour Classifier");
            phone.Gallery(Picture((SKColors.Red, 40, 30, 280)), "red");
            // Opens the action sheet from the Action button, picks the given answer and returns
            // the resulting screen.
            string Act(string answer)
            {
                Assert.Contains("action sheet: GarvoRio Action", phone.Do($"tap {phone.Number("button Action")}"));
                return phone.Do("answer " + answer);
            }
            Act("Google: red");
            Act("Wikipedia: red");
            // Launched URLs show up in the phone's printed output; the predicted label "red" is
            // appended to Google's search query and to Wikipedia's wiki path.
            Assert.Contains("Launcher: https://www.google.com/search?q=red\n", phone.Printed);
            Assert.Contains("Launcher: https://en.wikipedia.org/wiki/red\n", phone.Printed);
            Assert.Contains("alert: GarvoRio Alert - In the future, you can add custom follow-up actions", Act("My custom action"));
            phone.Do("answer OK");
            // Before the report, the server's single inference carries no error flag.
            var inf = ServerInference();
            Assert.False(inf.ErrorReported);
            Act("Report wrong prediction");
            // Polls the server until the report flips ErrorReported on that same inference object,
            // reading it under the lock.
            Device.Until(() => { lock (server.Data) return inf.ErrorReported; });
        }

        /// <summary>
        /// Single throws on zero or several rows, so each caller also asserts that the server
        /// stored exactly one inference.
        /// </summary>
        GarvorioServer.Inference ServerInference() { lock (server.Data) return server.Data.Inferences.Single(); }
    }
}
