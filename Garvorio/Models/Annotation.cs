/*
 * Annotation record that links a label, an item and a split by their ids; AnnotationLabel looks up
 * the label's name in Globals.Labels and gives null when no label has that Id.
 */
using System.Linq;
using Newtonsoft.Json;
using Garvorio.Utils;

namespace Garvorio.Models
{
    public class Annotation : Base
    {
        [JsonProperty("label_id")]
        public string LabelId { get; set; }
        [JsonProperty("item_id")]
        public string ItemId { get; set; }
        [JsonProperty("split_id")]
        public string SplitId { get; set; }

        // Not defined in API
        [JsonIgnore]
        public string AnnotationLabel => Globals.Labels.Where(l => l.Id == LabelId).FirstOrDefault()?.Name;
    }
}
