/*
 * A named record that can be public or shared with the current user and can carry a logo, an owner
 * and notes; Model builds its logo URL from HasLogo.
 */
using Newtonsoft.Json;
using SQLite;

namespace Garvorio.Models
{
    public class Shareable : NameBase
    {
        public bool Public { get; set; }

        [JsonProperty("shared_with_me")]
        public bool SharedWithMe { get; set; }

        [JsonProperty("has_logo")]
        public bool HasLogo { get; set; }
        public string Logo { get; set; }

        [JsonProperty("user_id")]
        public string UserId { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }
    }
}
