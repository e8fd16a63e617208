/*
 * A synced inference result: prediction, confidence, model and host details and a raw result
 * string. Its image is read back from local storage through the StorageName inherited from
 * SyncItem.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Garvorio.Models
{
    public class Inference : SyncItem
    {
        [JsonProperty("prediction")]
        public string Prediction { get; set; }
        [JsonProperty("confidence")]
        public float Confidence { get; set; }
        [JsonProperty("model_id")]
        public string ModelId { get; set; }
        [JsonProperty("model_version_id")]
        public string ModelVersionId { get; set; }
        [JsonProperty("error_reported")]
        public bool ErrorReported { get; set; }
        [JsonProperty("inference_host")]
        public string InferenceHost { get; set; }
        [JsonProperty("inference_time")]
        public string InferenceTime { get; set; }
        [JsonProperty("application_id")]
        public string ApplicationId { get; set; }

        /// <summary>
        /// Kept in the local table but never sent as JSON.
        /// </summary>
        [JsonIgnore]
        public string Path { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        /// <summary>
        /// Sent and received as JSON but kept out of the Inference table, so it must be stored or
        /// loaded separately.
        /// </summary>
        [JsonProperty("inference_items"), Ignore]
        public List<InferenceItem> InferenceItems { get; set; }

        /// <summary>
        /// Reads the whole file into memory synchronously and wraps it in an already completed
        /// task. When the file is missing, the task's result is null rather than an exception, so
        /// callers must check for null.
        /// </summary>
        public Task<Stream> StorageImage()
        {
            var file = Utils.Utils.StoragePathFromFile(StorageName);
            return Task.FromResult<Stream>(File.Exists(file) ? new MemoryStream(File.ReadAllBytes(file)) : null);
        }

        [JsonIgnore, Ignore]
        public override string Endpoint
        {
            get
            {
                // This endpoint is fixed and, unlike DatasetItem, does not depend on dataset or
                // version ids.
                return "inferences"; // User inferences endpoint
            }
        }
    }
}
