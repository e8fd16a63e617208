/*
 * Describes a dataset item with its text, splits and annotations for both JSON exchange and local
 * SQLite storage; members marked Ignore stay out of the table and JsonIgnore ones stay out of
 * JSON. ItemPath is the one path builder: Endpoint uses it with the item's own DatasetId and
 * VersionId, while the download URLs use the global dataset and version ids.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;
using Xamarin.Essentials;
using Newtonsoft.Json.Linq;
using Garvorio.Utils;

namespace Garvorio.Models
{
    public class DatasetItem : SyncItem
    {
        [JsonProperty("text")]
        public string Text { get; set; }

        [Ignore, JsonProperty("splits")]
        public List<DatasetSplit> Splits { get; set; }

        [JsonIgnore, Ignore]
        public string ImageDownloadUrl // download url
        {
            get
            {
                if (!string.IsNullOrEmpty(Extension))
                {
                    // The download URL depends on Extension being set, so an item with no stored
                    // file falls back to the bundled placeholder image. Example: dataset "d1",
                    // version "v1", Id "i1" gives "datasets/d1/versions/v1/items/i1/download"
                    // after BaseUrl.
                    return Utils.Utils.BaseUrl + "/" + ItemPath(Garvorio.Utils.Globals.DatasetId, Garvorio.Utils.Globals.VersionId, Id, "download");
                }
                return "garvorio_placeholder.png";
            }
        }

        [JsonIgnore, Ignore]
        public string ThumbnailDownloadUrl // thumbnail url
        {
            get
            {
                if (!string.IsNullOrEmpty(Extension))
                {
                    // Same path as the full download with a thumbnail query appended, so both URLs
                    // switch to the placeholder together.
                    return Utils.Utils.BaseUrl + "/" + ItemPath(Garvorio.Utils.Globals.DatasetId, Garvorio.Utils.Globals.VersionId, Id, "download") + "?thumbnail=true";
                }
                return "garvorio_placeholder.png";
            }
        }

        [Ignore]
        public List<Annotation> Annotations { get; set; }
        [JsonIgnore]
        public string DatasetId { get; set; }
        [JsonIgnore]
        public string VersionId { get; set; }
        [JsonIgnore]
        public string SplitId { get; set; }
        [JsonIgnore]
        public string LabelId { get; set; }

        [JsonIgnore, Ignore]
        public override string Endpoint
        {
            get
            {
                // No item id is passed, so this is the collection path
                // "datasets/{DatasetId}/versions/{VersionId}/items".
                return ItemPath(DatasetId, VersionId);
            }
        }

        [Ignore, JsonIgnore]
        public string AnnotationsEndpoint
        {
            get
            {
                return "datasets/" + DatasetId + "/versions/" + VersionId + "/annotations";
            }
        }

        /// <summary>
        /// With an empty itemId the action is dropped and the collection path is returned. With an
        /// itemId the action is always appended after a slash, so ItemPath("d", "v", "i") ends in
        /// "items/i/" with a trailing slash.
        /// </summary>
        public string ItemPath(string datasetId, string versionId, string itemId = "", string action = "")
        {
            string endpoint = "datasets/" + datasetId + "/versions/" + versionId + "/items";
            if (!string.IsNullOrEmpty(itemId))
            {
                endpoint += "/" + itemId + "/" + action;
            }
            return endpoint;
        }
    }
}
