/*
 * Pushes locally saved inferences and dataset items to the server in three stages per item: create
 * the server record, create its dependents, then upload its file. Each item's progress flags are
 * saved to Database as stages finish, so a pass that stops is picked up again by a later call. A
 * static Busy flag keeps passes from overlapping and announces its changes, and by default a pass
 * runs only on Wi-Fi.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Garvorio.Models;
using Garvorio.Utils;

using Plugin.Media.Abstractions;

using Xamarin.Forms;
using Xamarin.Essentials;

using System.Linq;
using System.IO;

namespace Garvorio.Services
{
    public class SyncService
    {
        static bool _busy = false;

        Database Db => DependencyService.Get<Database>();
        RestService _restService => DependencyService.Get<RestService>();

        public static bool Busy
        {
            get => _busy;
            set
            {
                _busy = value;
                // Subscribers to "Busy" receive the new value, with Application.Current as the
                // sender.
                MessagingCenter.Send<object, bool>(Application.Current, "Busy", value);
            }
        }

        public bool SyncRequiresWifi
        {
            // Defaults to true, so sync waits for Wi-Fi until the "wifi_only" preference is set to
            // false.
            get { return Preferences.Get("wifi_only", true); }
        }

        public SyncService()
        {
        }

        public async Task SyncItems()
        {
            // The two types run one after the other; each pass sets and clears Busy itself, so the
            // second starts free unless another caller takes the flag in between.
            await SyncItems<Inference>();
            await SyncItems<DatasetItem>();
        }

        async Task SyncItems<T>() where T : SyncItem, new()
        {
            // A pass that is already running makes this call return at once instead of waiting.
            if (Busy)
            {
                return;
            }
            Busy = true;
            if (SyncRequiresWifi)
            {
                if (!_restService.HasWifi())
                {
                    // Busy is set outside the try, so this early return has to clear it itself.
                    Busy = false;
                    return;
                }
            }
            try
            {
                // Selects items that need any stage: not created, file not uploaded while privacy
                // is off, or dependents missing; items with privacy on are picked only for the
                // first and second stages.
                var unsyncedItems = await Db.GetAllAsync<T>(i => i.ItemCreated == false || (i.AssetUploaded == false && i.PrivacyEnabled == false) || i.DependentsCreated == false);
            
                foreach (var item in unsyncedItems)
                {
                    // A positive PreventUploadCount ends the whole pass through the catch below,
                    // and items not yet reached wait for a later call.
                    if (Globals.PreventUploadCount > 0)
                    {
                        throw new Exception();
                    }
                    if (item.ItemCreated == false)
                    {
                        T result;
                        if (typeof(T) == typeof(DatasetItem))
                        {
                            var tempItem = item as DatasetItem;
                            // tempItem is the same object as item, so the split list and the
                            // cleared Id, which lets the server assign one, apply to item as well.
                            tempItem.Splits = new List<DatasetSplit>() { new DatasetSplit() { Id = tempItem.SplitId, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow } };
                            tempItem.Id = null;
                            result = await _restService.Post(tempItem.Endpoint, tempItem) as T;
                            // A failed post keeps the local row for the next sync and goes on with
                            // the other items.
                            if (result == null)
                                continue;
                            item.Id = result.Id;

                            // Avoid duplicate items uploaded for datasets, because temp Ids break the sorting code.
                            await Db.Delete<T>(item.StorageId);
                        }
                        else if (typeof(T) == typeof(Inference))
                        {
                            var inf = item as Inference;
                            // The inference's child rows are found by an InferenceId equal to its
                            // StorageId and are sent in the same post to {Endpoint}/{ModelId}/add.
                            inf.InferenceItems = await Db.GetAllAsync<InferenceItem>(inferenceItem => inferenceItem.InferenceId == inf.StorageId);
                            var modelPath = inf.Endpoint + "/" + inf.ModelId + "/add";
                            result = await _restService.Post(modelPath, inf) as T;
                            if (result == null)
                                continue;

                            item.Id = result.Id;

                            // Avoid duplicate items uploaded, because temp Ids break the sorting code.
                            await Db.Delete<T>(item.StorageId);
                        }
                        else
                        {
                            result = await _restService.Post(item.Endpoint, item);
                        }
                        // ItemCreated is set only when the server returned an Id; a reply without
                        // one leaves the stage to run again.
                        if (result?.Id != null)
                        {
                            item.ItemCreated = true;
                            await Db.Save<T>(item);
                        }
                    }

                    if (item.DependentsCreated == false)
                    {
                        if(typeof(T) == typeof(Inference))
                        {
                            // Inferences sent their items with the create post, so this stage only
                            // sets the flag.
                            item.DependentsCreated = true;
                        }
                        else if (typeof(T) == typeof(DatasetItem))
                        {
                            var tempItem = item as DatasetItem;
                            if (!string.IsNullOrEmpty(tempItem.LabelId))
                            {
                                // The annotation ties the label and split to the server Id from
                                // the create stage, and the flag is set only when the reply has an
                                // Id.
                                var annotation = new Annotation() {  LabelId = tempItem.LabelId, SplitId = tempItem.SplitId, ItemId = item.Id};
                                var res = await _restService.Post(tempItem.AnnotationsEndpoint, annotation);
                                if (res?.Id != null)
                                {
                                    item.DependentsCreated = true;
                                }
                            }
                            else
                            {
                                item.DependentsCreated = true;
                            }
                        }
                        await Db.Save<T>(item);
                    }
                    if(!item.PrivacyEnabled) {
                        // The local file path comes from the item's StorageName; after a confirmed
                        // upload the flag is saved before the file is deleted.
                        var itemFile = Utils.Utils.StoragePathFromFile(item.StorageName);
                        if (File.Exists(itemFile))
                        {
                            var rv = await _restService.UploadAsset<T>(item.Id, itemFile, item.Endpoint);
                            if (rv.Id != null)
                            {
                                item.AssetUploaded = true;
                                await Db.Save<T>(item);
                                File.Delete(itemFile);
                            }
                        }
                        else
                        {
                            // flag for deletion - removed from storage outside of this app
                            item.AssetUploaded = true;
                            await Db.Save<T>(item);
                        }
                    }
                }
                return;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on both normal and failed endings, freeing the guard and notifying
                // listeners.
                Busy = false;
            }
            return;
        }
    }
}
