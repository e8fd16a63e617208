// Sync of the phone's inferences and dataset items, WiFi only, training requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarvorioServer;
using SkiaSharp;
using Xunit;
using DatasetItem = Garvorio.Models.DatasetItem;
using Inference = Garvorio.Models.Inference;

namespace Garvorio.Tests
{
    /// <summary>
    /// Each test drives a simulated phone against the running server, then checks both the phone's
    /// stored rows and the server's Store. Reads of server.Data are made under a lock on it.
    /// </summary>
    [Collection("in-process app")] // its in-process test sets GARVORIO_API_URL and the shared auth header, as PredictionFrameTests do
    public sealed class SyncTests : ServerTests
    {
        // A white picture with a square of the colour given in the middle.
        string Picture(SKColor colour) => Device.Picture(home, 100, 100, (colour, SKRect.Create(20, 20, 60, 60)));

        // Datasets tab, Colour Swatches (in the version given), Add, label choice K, shutter: the item is stored on the phone.
        void AddItem(Device phone, int label, string version = "Version 1")
        {
            // The row count is taken before adding, so the wait at the end succeeds only once
            // exactly one new item is stored.
            var stored = Rows<DatasetItem>().Count;
            phone.Do("tab 4");
            phone.OpenDataset("Colour Swatches", "page: DatasetDetailPage");
            // Only a non-default version needs the version chooser, and the toolbar is awaited so
            // the item is added to the chosen version.
            if (version != "Version 1")
            {
                phone.Do($"tap {phone.Number("Version 1")}");
                phone.Do("answer " + version);
                phone.WaitFor("toolbar: [1] " + version);
            }
            phone.Do($"tap {phone.Number("Add")}");
            phone.WaitFor("page: AddDatasetItemPage");
            phone.Do($"pick {phone.Number("picker")} {label}"); // the first picker: the label
            // The picture given to the camera is a red square on white. The label comes only from
            // the picker, not the colour.
            phone.Do("photo " + Picture(SKColors.Red));
            phone.Do($"tap {phone.Number("U+F030")}");
            // Returns only after the new row exists, so callers can count on the item being
            // stored.
            Device.Until(() => Rows<DatasetItem>().Count == stored + 1);
        }

        List<T> Rows<T>() where T : new() => Device.Rows<T>(home);

        /// <summary>
        /// Picture files still in the phone's share folder. Each pending inference or item keeps
        /// one, and the tests expect them to go once it is sent.
        /// </summary>
        string[] Pictures => Directory.GetFiles(Device.Share(home)).Where(f => f.EndsWith(".png") || f.EndsWith(".jpg")).ToArray();

        /// <summary>
        /// Runs the read while holding server.Data, so counts and lists are not read while the
        /// server is changing them.
        /// </summary>
        T Held<T>(Func<Store, T> read) { lock (server.Data) return read(server.Data); }

        [Fact]
        public void StartSyncSendsTheInferenceAndItemThenTheirPicturesOnlyOnWifi()
        {
            // Baselines taken before the phone acts. Later checks look only at what was added
            // after these counts.
            var inferences = Held(d => d.Inferences.Count);
            var items = Held(d => d.Items.Count);
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                phone.Install("Colour Classifier");
                phone.Do("network cellular");
                phone.Gallery(Picture(SKColors.Red), "red");
                AddItem(phone, 2);
                var about = phone.Do("tab 5");
                Assert.Contains("switch on", about); // a fresh install requires WiFi, as SyncService does
                phone.Do($"tap {phone.Number("Start sync")}");
                // One picture for the gallery inference and one for the item are still on the
                // phone: 2.
                Assert.Equal(2, Pictures.Length); // cellular with the switch on: nothing is sent
                Assert.Equal(inferences, Held(d => d.Inferences.Count));
                Assert.Equal(items, Held(d => d.Items.Count));

                phone.Do("network wifi");
                lock (server.Data) // holds the server's answers while the screen is read
                    Assert.Contains("button Sync in progress... (disabled)", phone.Do($"tap {phone.Number("Start sync")}"));
                // The button returns once the sync has finished.
                phone.WaitFor("button Start sync");
                Device.Until(() => Pictures.Length == 0);
                // A second sync with no pending rows must go through without adding anything. The
                // Single checks below confirm it.
                phone.Do($"tap {phone.Number("Start sync")}"); // nothing left to send
            }
            var inf = Assert.Single(Rows<Inference>());
            // The inference is stored on the server under a storage id different from its local
            // id.
            Assert.True(inf.ItemCreated && inf.AssetUploaded && inf.StorageId != inf.Id);
            var item = Assert.Single(Rows<DatasetItem>());
            Assert.True(item.ItemCreated && item.DependentsCreated && item.AssetUploaded);
            lock (server.Data)
            {
                // Skip(inferences) keeps only entries added by this test, and exactly one is
                // expected.
                var sent = Assert.Single(server.Data.Inferences.Skip(inferences));
                Assert.Equal((inf.Id, "m1", "red", "u1"), (sent.Id, sent.ModelId, sent.Prediction, sent.UserId));
                Assert.True(server.Data.Files.ContainsKey("inferences/" + inf.Id));
                var added = Assert.Single(server.Data.Items.Skip(items));
                // The item lands in dataset d1, version v1, split s1, and its label choice 2
                // becomes annotation label l1.
                Assert.Equal((item.Id, "d1", "v1", "s1"), (added.Id, added.DatasetId, added.VersionId, added.SplitIds.Single()));
                Assert.Equal("l1", server.Data.Annotations.Single(a => a.ItemId == item.Id).LabelId);
                Assert.True(server.Data.Files.ContainsKey("items/" + item.Id));
            }
        }

        [Fact]
        public void AnItemTheServerRefusesStaysOnThePhoneAndTheNextOnesAreStillSent()
        {
            var inferences = Held(d => d.Inferences.Count);
            var items = Held(d => d.Items.Count);
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                phone.Install("Colour Classifier");
                phone.Do("back");
                phone.Do("tab 2");
                phone.Install("Demo Private Classifier");
                phone.Do("network cellular"); // kept on the phone: WiFi is required
                phone.Gallery(Picture(SKColors.Red), "red");
                phone.Do("back");
                phone.Do("tab 1");
                phone.OpenModel("Colour Classifier");
                phone.Gallery(Picture(SKColors.Red), "red");
                AddItem(phone, 2, "Version 2");
                phone.Do("back");
                phone.Do("back");
                AddItem(phone, 2);
                lock (server.Data) // the first inference's model and the first item's version are gone
                {
                    // m3 and v2 belong to the first inference and the first item, so the server no
                    // longer knows them when those are sent.
                    server.Data.Models.RemoveAll(m => m.Id == "m3");
                    server.Data.Datasets.Single(d => d.Id == "d1").Versions.RemoveAll(v => v.Id == "v2");
                }
                phone.Do("network wifi");
                phone.Do("tab 5");
                // Waits for exactly one new inference and one new item: the m1 inference and the
                // v1 item sent after the refused ones.
                Device.Until(() => Held(d => d.Inferences.Count == inferences + 1 && d.Items.Count == items + 1));
                phone.WaitFor("button Start sync");
            }
            // The two refused rows keep their pictures on the phone.
            Assert.Equal(2, Pictures.Length);
            // Only the m3 inference and the v2 item remain unsent, and each is found by its
            // missing ItemCreated flag.
            Assert.Equal("m3", Assert.Single(Rows<Inference>(), i => !i.ItemCreated).ModelId);
            Assert.Equal("v2", Assert.Single(Rows<DatasetItem>(), i => !i.ItemCreated).VersionId);
            lock (server.Data)
            {
                Assert.Equal("m1", server.Data.Inferences.Last().ModelId);
                Assert.Equal("v1", server.Data.Items.Last().VersionId);
            }
        }

        [Fact]
        public void WithTheSwitchOffPagesSyncAsTheyAppearOnCellular()
        {
            using (var phone = Device.LoggedIn(home, server.Port))
            {
                phone.Do("network cellular");
                AddItem(phone, 1); // unlabelled, kept on the phone: WiFi is required
                phone.Do("tab 5");
                // Toggling the WiFi-only switch returns the updated screen, now showing it off.
                Assert.Contains("switch off", phone.Do($"toggle {phone.Number("switch on")}"));
                Assert.Single(Pictures);
                // With the switch off, opening the Datasets page is enough to send the item over
                // cellular. No Start sync tap is needed.
                phone.Do("tab 4"); // the page appears and syncs
                Device.Until(() => Pictures.Length == 0);
            }
            var item = Assert.Single(Rows<DatasetItem>());
            Assert.True(item.ItemCreated && item.DependentsCreated && item.AssetUploaded);
            // The switch is saved as the wifi_only preference in the text form "False".
            Assert.Equal("False", Device.Preferences(home)["wifi_only"]);
            lock (server.Data)
            {
                Assert.Contains(server.Data.Items, i => i.Id == item.Id);
                Assert.DoesNotContain(server.Data.Annotations, a => a.ItemId == item.Id); // no label, no annotation
                Assert.True(server.Data.Files.ContainsKey("items/" + item.Id));
            }
        }

        [Fact]
        public async Task AddTrainingRequestPostsItAndReturnsItWithItsId()
        {
            // Points the RestService created next at this test server's API.
            Environment.SetEnvironmentVariable("GARVORIO_API_URL", $"http://127.0.0.1:{server.Port}/api/v1");
            var rest = new Garvorio.Services.RestService();
            rest.UpdateAuthentication("demo", "wrong-key");
            // With a wrong key the request is refused, and AddTrainingRequest returns null instead
            // of a request.
            Assert.Null(await rest.AddTrainingRequest(new Garvorio.Models.TrainingRequest { Classes = "red" }));
            rest.UpdateAuthentication("demo", "demo-apikey");
            // With the right key the request is stored, and the returned copy carries the id the
            // server gave it.
            var req = await rest.AddTrainingRequest(new Garvorio.Models.TrainingRequest { Classes = "red,green", Strong = true });
            lock (server.Data)
            {
                var held = Assert.Single(server.Data.TrainingRequests);
                // Only the refused request is missing: one is held, owned by u1, with All left
                // false because it was never set.
                Assert.Equal((req.Id, "u1", "red,green", true, false), (held.Id, held.UserId, held.Classes, held.Strong, held.All));
            }
        }
    }
}
