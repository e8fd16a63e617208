// The datasets list, a new dataset, a dataset's items, the item carousel, adding a picture to a dataset.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GarvorioServer;
using SkiaSharp;
using Xunit;
using AppItem = Garvorio.Models.DatasetItem;

namespace Garvorio.Tests
{
    /// <summary>
    /// Each test seeds server.Data under its lock, works the Datasets tab as demo, and reads item
    /// ids out of picture addresses to tell which items the app lists.
    /// </summary>
    public sealed class DatasetsTests : ServerTests
    {
        /// <summary>
        /// Logs in as demo on the test's home, waits for the tabs and opens tab 4; the caller owns
        /// and disposes the returned Device.
        /// </summary>
        Device Datasets()
        {
            var phone = Device.LoggedIn(home, server.Port, "tabs:");
            phone.Do("tab 4");
            return phone;
        }

        /// <summary>
        /// Chooses choice in the picker whose line shows picker, then returns the first screen
        /// showing shows, so callers wait for the refiltered list and not just for the picker's
        /// change.
        /// </summary>
        static string Pick(Device phone, string picker, string choice, string shows)
        {
            phone.Do($"pick {phone.Number(picker)} {choice}");
            return phone.WaitFor(shows);
        }

        // The item ids whose pictures the screen shows.
        static string[] Ids(string screen) => Regex.Matches(screen, @"items/(\w+)/download").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// Gives the dataset one version, Version A, whose id is "v" plus the dataset id and whose
        /// default split is the first split given, or null if none is given; ContentType becomes
        /// images unless the test set one. For example d9 with split train gets version vd9,
        /// defaulting to train.
        /// </summary>
        void Add(Dataset d, params Split[] splits)
        {
            d.ContentType ??= "images";
            d.Versions.Add(new DatasetVersion { Id = "v" + d.Id, Name = "Version A", Splits = splits.ToList(), DefaultSplit = splits.FirstOrDefault()?.Name });
            lock (server.Data)
                server.Data.Datasets.Add(d);
        }

        [Fact]
        public void DatasetsTabListsTheServersDatasetsRefreshesAndSaysWhenThereAreNone()
        {
            using (var phone = Datasets())
            {
                var screen = phone.WaitFor("Review Sentiment");
                // The logo address is built from the server's port and the dataset id, and the
                // list line shows that image and then the name.
                Assert.Contains($"image http://127.0.0.1:{server.Port}/api/v1/datasets/d1/logo | Colour Swatches", screen);
                Add(new Dataset { Id = "d9", Name = "Leaves", UserId = "u1" });
                // A dataset added after the list loaded appears only after a refresh.
                phone.Do("refresh");
                phone.WaitFor("Leaves");
            }
            lock (server.Data)
            {
                server.Data.Users.Add(new User { Id = "u7", Username = "eve", Password = "eve123", Apikey = "eve-apikey", Name = "Eve", Firstname = "Eve" });
                // With every dataset private and eve owning none, her list must show the
                // empty-list message.
                server.Data.Datasets.ForEach(d => d.Public = false);
            }
            // A new home keeps demo's stored login from opening the app, so eve logs in on fresh
            // storage.
            using (var phone = Device.LoggedIn(Device.NewHome(), server.Port, "tabs:", "eve", "eve123"))
            {
                phone.Do("tab 4");
                phone.WaitFor("You don't seem to have any datasets yet.");
            }
        }

        [Fact]
        public void NewDatasetNeedsANameThenIsCreatedOnTheServer()
        {
            using (var phone = Datasets())
            {
                phone.WaitFor("Review Sentiment");
                phone.Do($"tap {phone.Number("Add")}");
                phone.WaitFor("page: NewDatasetPage");
                phone.Do($"type {phone.Number("Clouds from above")} Thrown away");
                // Cancel must discard the typed name: the count below leaves room only for the
                // dataset saved later.
                phone.Do($"tap {phone.Number("Cancel")}");
                phone.WaitFor("page: DatasetsPage");
                phone.Do($"tap {phone.Number("Add")}");
                phone.WaitFor("page: NewDatasetPage");
                // Save with no name keeps NewDatasetPage and shows the name warning.
                var screen = phone.Do($"tap {phone.Number("Save")}");
                Assert.Contains("page: NewDatasetPage", screen);
                Assert.Contains("Your dataset will need a name...", screen);
                phone.Do($"type {phone.Number("Clouds from above")} Sky Pictures");
                // The description field is found by its entry line with empty text.
                phone.Do($"type {phone.Number("entry \"\"")} Clouds");
                phone.Do($"tap {phone.Number("Save")}");
                phone.WaitFor("page: DatasetsPage");
            }
            lock (server.Data)
            {
                // Three is the two seeded datasets plus Sky Pictures, so the cancelled one was
                // never created.
                Assert.Equal(3, server.Data.Datasets.Count);
                Assert.Single(server.Data.Datasets, d => d.Name == "Sky Pictures" && d.Description == "Clouds" && d.UserId == "u1");
            }
        }

        [Fact]
        public void DatasetPageFiltersBySplitAndLabelLoadsMoreAndSwitchesVersion()
        {
            // 35 extra items, x0 to x34, in split s1 of version v1 push the list past one page.
            lock (server.Data)
                for (int k = 0; k < 35; k++)
                    server.Data.Items.Add(new Item { Id = "x" + k, Extension = "png", DatasetId = "d1", VersionId = "v1", SplitIds = { "s1" } });
            using var phone = Datasets();
            phone.WaitFor("Colour Swatches");
            var screen = phone.OpenDataset("Colour Swatches", "/items/x");
            Assert.Contains($"toolbar: [1] Version 1  [2] Add\n[3] item: image http://127.0.0.1:{server.Port}/api/v1/datasets/d1/versions/v1/items/i1/download?thumbnail=true", screen);
            Assert.Contains("picker \"\": train\n  choices: 1 train | 2 test", screen);
            Assert.Contains("picker \"All\": All\n  choices: 1 All | 2 Unlabelled | 3 red | 4 green | 5 blue", screen);
            // 30 ids is one page: the four seeded train items i1, i2, i4, i5, then x0 to x25.
            Assert.Equal(30, Ids(screen).Length);
            phone.Do("more");
            // More loads the rest, 39 ids: the same four followed by x0 to x34 in order.
            Assert.Equal(new[] { "i1", "i2", "i4", "i5" }.Concat(Enumerable.Range(0, 35).Select(k => "x" + k)), Ids(phone.WaitFor("items/x34/")));
            // Label red leaves i1 and i5; waiting for items/i5/ means the filtered list has
            // arrived.
            Assert.Equal(new[] { "i1", "i5" }, Ids(Pick(phone, "picker \"All\"", "red", "items/i5/")));
            // The Unlabelled page starts with i4 and runs to x28, again 30 ids: i4 and x0 to x28;
            // only the first id is checked.
            Assert.Equal("i4", Ids(Pick(phone, "picker \"All\"", "Unlabelled", "items/x28/"))[0]);
            // Back to All before changing split, so that the split filter is checked on its own.
            Pick(phone, "picker \"All\"", "All", "items/i1/");
            Assert.Equal(new[] { "i3" }, Ids(Pick(phone, "picker \"\"", "test", "items/i3/")));
            phone.Do($"tap {phone.Number("Version 1")}");
            phone.WaitFor("action sheet: Select Version");
            // Version 2 has the splits train and validation, defaults to validation and lists only
            // i7 and i8.
            phone.Do("answer Version 2");
            screen = phone.WaitFor("items/i8/");
            Assert.Contains("toolbar: [1] Version 2", screen);
            Assert.Contains("picker \"\": validation\n  choices: 1 train | 2 validation", screen);
            Assert.Equal(new[] { "i7", "i8" }, Ids(screen));
        }

        [Fact]
        public void OnlyImageDatasetsOfTheUserOrSharedWithThemTakePictures()
        {
            // d9 is public but owned by alice (u2), so demo can view it and not add; d10 is
            // private, shared with demo (u1), and has no splits.
            Add(new Dataset { Id = "d9", Name = "Alice Public Pictures", UserId = "u2", Public = true }, new Split { Id = "s9", Name = "train" });
            Add(new Dataset { Id = "d10", Name = "Alice Shared Pictures", UserId = "u2", SharedWith = { "u1" } });
            using var phone = Datasets();
            phone.WaitFor("Alice Shared Pictures");
            // A dataset whose content type is not images shows no pickers and disables both the
            // toolbar Add and the U+F067 button.
            var screen = phone.OpenDataset("Review Sentiment", "This dataset type is not supported on mobile");
            Assert.DoesNotContain("picker", screen);
            Assert.Contains("[2] Add (disabled)", screen);
            Assert.Contains("button U+F067 (disabled)", screen);
            phone.Do("back");
            screen = phone.OpenDataset("Alice Public Pictures", "picker \"\": train");
            Assert.Contains("[2] Add (disabled)", screen);
            Assert.Contains("button U+F067 (disabled)", screen);
            phone.Do("back");
            screen = phone.OpenDataset("Alice Shared Pictures", "Start by adding some dataset splits online");
            // Shared with demo, Add is enabled, but with no splits tapping U+F067 only raises the
            // No dataset splits alert.
            Assert.Contains("toolbar: [1] Version A  [2] Add\n", screen);
            phone.Do($"tap {phone.Number("button U+F067")}");
            phone.WaitFor("alert: No dataset splits");
        }

        [Fact]
        public void ItemPageShowsTheAnnotationsOfTheItemMovedTo()
        {
            lock (server.Data) // a label the version no longer has
                server.Data.Annotations.Add(new Annotation { Id = "a9", LabelId = "l9", ItemId = "i4", SplitId = "s1" });
            using var phone = Datasets();
            phone.WaitFor("Colour Swatches");
            // Waiting for items/i5/ means the whole first list, i1 to i5, is on screen before an
            // item is selected.
            phone.OpenDataset("Colour Swatches", "items/i5/");
            phone.Do($"select {phone.Number("items/i1/")}");
            var screen = phone.WaitFor("page: DatasetItemDetailPage");
            // The part after the "(current)" marker must carry i1's thumbnail, so i1 is the
            // current carousel entry, and the screen's last line is its label.
            Assert.Contains("items/i1/download?thumbnail=true\n", screen.Split("(current)")[1]);
            Assert.EndsWith("] item: red\n", screen);
            phone.Do($"select {phone.Number("items/i2/")}");
            Assert.EndsWith("] item: green\n", phone.WaitFor("(current): image http://127.0.0.1:" + server.Port + "/api/v1/datasets/d1/versions/v1/items/i2/"));
            phone.Do($"select {phone.Number("items/i4/")}");
            // For i4 the label line is empty, since its only annotation names the missing label
            // l9, and i5's thumbnail precedes it.
            Assert.EndsWith("items/i5/download?thumbnail=true\n[5] item: \n", phone.WaitFor("(current): image http://127.0.0.1:" + server.Port + "/api/v1/datasets/d1/versions/v1/items/i4/"));
        }

        [Fact]
        public void AddingAPictureStoresItsItemAnnotationAndPictureOnTheServer()
        {
            // A 300×200 white picture with a 100×100 red square.
            var picture = Device.Picture(home, 300, 200, (SKColors.Red, SKRect.Create(100, 50, 100, 100)));
            // The ids present before the test, so Added finds only items made now, and each of
            // those only once its picture is in server.Data.Files.
            var seed = server.Data.Items.Select(i => i.Id).ToList();
            Item[] Added() { lock (server.Data) return server.Data.Items.Where(i => !seed.Contains(i.Id) && server.Data.Files.ContainsKey("items/" + i.Id)).ToArray(); }
            using (var phone = Datasets())
            {
                phone.WaitFor("Colour Swatches");
                phone.OpenDataset("Colour Swatches", "items/i5/");
                // Filtering to red first makes the add page start with label red, as asserted
                // below.
                Pick(phone, "picker \"All\"", "red", "items/i5/");
                phone.Do($"tap {phone.Number("button U+F067")}");
                var screen = phone.WaitFor("page: AddDatasetItemPage");
                Assert.Contains("picker \"\": red\n  choices: 1 Unlabelled | 2 red | 3 green | 4 blue", screen);
                Assert.Contains("picker \"\": train\n  choices: 1 train | 2 test", screen);
                // Split test is the one expected below as s2.
                phone.Do($"pick {phone.Number("picker \"\": train")} test");
                phone.Do("photo " + picture);
                // Sending the photo enables the U+F030 button, whose line then ends right after
                // its name.
                phone.WaitFor("button U+F030\n");
                phone.Do($"tap {phone.Number("button U+F030")}");
                // Waits for exactly one new item with its picture on the server and for no .jpg
                // left in the app's data folder, where pictures wait for sync.
                Device.Until(() => Added().Length == 1 && !Directory.EnumerateFiles(Device.Share(home), "*.jpg").Any());
            }
            var added = Assert.Single(Added());
            lock (server.Data)
            {
                Assert.Equal(new[] { "s2" }, added.SplitIds);
                var annotation = Assert.Single(server.Data.Annotations, a => a.ItemId == added.Id);
                Assert.Equal(("l1", "s2"), (annotation.LabelId, annotation.SplitId));
                using var uploaded = SKBitmap.Decode(server.Data.Files["items/" + added.Id]);
                // 1536×1024 is the 300×200 picture scaled up with its 3:2 ratio kept.
                Assert.Equal((1536, 1024), (uploaded.Width, uploaded.Height));
            }
            // The app's own row for the item must carry the server's id, split s2 and every sync
            // step marked done.
            Assert.Equal(added.Id, Device.Rows<AppItem>(home).Single(i => i.ItemCreated && i.DependentsCreated && i.AssetUploaded && i.SplitId == "s2").Id);
        }
    }
}
