/*
 * One prediction inside an inference: label, confidence and a coordinates string, linked to its
 * parent through InferenceId.
 */
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;

namespace Garvorio.Models
{
    public class InferenceItem : Base
    {
        [JsonProperty("prediction")]
        public string Prediction { get; set; }

        [JsonProperty("confidence")]
        public double Confidence { get; set; }

        [JsonProperty("inference_id")]
        public string InferenceId { get; set; }

        [JsonProperty("coordinates")]
        public string Coordinates { get; set; }
    }
}
