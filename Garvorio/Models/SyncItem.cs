/*
 * Abstract base for records created on the device and then pushed to the server. Three local-only
 * flags track progress: metadata created, dependents created and asset uploaded. StorageName names
 * the local file, and each subclass supplies the REST Endpoint it syncs against.
 */
using Newtonsoft.Json;
using SQLite;

namespace Garvorio.Models
{
    public abstract class SyncItem : NameBase
    {
        // True if metadata has been synced with server
        [JsonIgnore]
        public bool ItemCreated { get; set; } = false;
        // True if dependents are synced (datasets and splits)
        [JsonIgnore]
        public bool DependentsCreated { get; set; } = false;
        // True if asset has been uploaded
        [JsonIgnore]
        public bool AssetUploaded { get; set; } = false;

        public string Extension { get; set; }

        [JsonProperty("user_id")]
        public string UserId { get; set; }
        /// <summary>
        /// DependentsCreated is not part of this check, so an item counts as synced once its
        /// metadata exists and its asset is uploaded.
        /// </summary>
        [JsonIgnore]
        public bool Synced
        {
            get
            {
                return ItemCreated && AssetUploaded;

            }
        }

        [JsonIgnore]
        public string StorageName
        {
            get
            {
                // StorageId takes precedence over Id. StorageId "s9" with Extension "jpg" gives
                // "s9.jpg", otherwise Id "a1" gives "a1.jpg". An empty Extension leaves a trailing
                // dot, as in "a1.".
                if(!string.IsNullOrEmpty(StorageId))
                {
                    return StorageId + "." + Extension;
                }
                return Id + "." + Extension;
            }
        }

        [JsonProperty("privacy_enabled")]
        public bool PrivacyEnabled { get; set; }

        [JsonIgnore]
        public string StorageId { get; set; }
        #region Sync
        [JsonIgnore, Ignore]
        public abstract string Endpoint { get; }
        #endregion
    }
}
