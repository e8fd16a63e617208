/*
 * Dataset with its versions and content type, plus LogoURL, which JSON ignores: when HasLogo is
 * true it is the server's /datasets/{Id}/logo address, otherwise the bundled placeholder image
 * name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace Garvorio.Models
{
    public class Dataset : Shareable
    {
        [JsonProperty("versions")]
        public List<DatasetVersion> Versions { get; set; }
        [JsonProperty("content_type")]
        public string ContentType { get; set; }
        [JsonIgnore]
        public string LogoURL
        {
            get
            {
                if (HasLogo)
                {
                    return Utils.Utils.BaseUrl + $"/datasets/{Id}/logo";
                }
                else
                {
                    return "garvorio_placeholder.png";
                }
            }
        }
    }
}
