/*
 * Shared base record: Id is both the SQLite primary key and the JSON "id", while JsonIgnore keeps
 * both timestamps out of JSON reading and writing.
 */
using System;

using Newtonsoft.Json;
using SQLite;

namespace Garvorio.Models
{
    public class Base
    {
        [PrimaryKey]
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("created_at")]
        [JsonIgnore]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("update_at")]
        [JsonIgnore]
        public DateTime UpdatedAt { get; set; }
    }
}
