/*
 * Target for a login response: user identity fields and an API key. Id has no JsonProperty and
 * binds by its property name.
 */
using Newtonsoft.Json;

namespace Garvorio.Models
{
    public class LoginReply
    {
        public string Id { get; set; }
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("firstname")]
        public string Firstname { get; set; }
        [JsonProperty("apikey")]
        public string Apikey { get; set; }
    }
}
