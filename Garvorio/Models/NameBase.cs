/*
 * Adds the JSON-mapped name and description fields shared by most models on top of Base.
 */
using Newtonsoft.Json;
using SQLite;

namespace Garvorio.Models
{
    public class NameBase : Base
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
