/*
 * Login body that Newtonsoft serializes with "username" and "password" keys.
 */
using Newtonsoft.Json;

namespace Garvorio.Models
{
    public class Credentials
    {
        [JsonProperty("password")]
        public string Password { get; set; }
        [JsonProperty("username")]
        public string Username { get; set; }
    }
}
