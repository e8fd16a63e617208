/*
 * A named split of a dataset version that carries its owner, version and list of items, mapped to
 * snake_case JSON keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace Garvorio.Models
{
    public class DatasetSplit : NameBase
    {
        [JsonProperty("user_id")]
        public string UserId { get; set; }
        [JsonProperty("version_id")]
        public string VersionId { get; set; }
        [JsonProperty("items")]
        public List<DatasetItem> Items { get; set; }
    }
}
