/*
 * A named dataset version with its labels, splits and default split; only DefaultSplit has an
 * explicit JSON key, and the rest use their property names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace Garvorio.Models
{
    public class DatasetVersion : NameBase
    {
        public List<Label> Labels { get; set; }

        public string UserId { get; set; }

        public string DatasetId { get; set; }

        public List<DatasetSplit> Splits { get; set; }

        [JsonProperty("default_split")]
        public string DefaultSplit { get; set; }
    }
}
