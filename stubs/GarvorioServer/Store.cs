// Stand-in for the GarvoRio API server's data: what it holds in memory, loaded from seed.json. JSON names are the
// ones the app's models read and write (their JsonProperty names, else the C# property name).
using Newtonsoft.Json;

namespace GarvorioServer
{
    /// <summary>
    /// Holds the server's collections in memory as plain lists that Newtonsoft fills from JSON,
    /// with pictures kept apart in Files, which is not serialized. NewId makes new ids from a
    /// counter that starts at 1000 and is not read from or written to JSON, since Json.NET leaves
    /// out private fields by default. After each load, NewId("m") gives "m1001", then "m1002".
    /// </summary>
    public class Store
    {
        [JsonProperty("users")] public List<User> Users { get; set; } = new();
        [JsonProperty("models")] public List<Model> Models { get; set; } = new();
        [JsonProperty("inferences")] public List<Inference> Inferences { get; set; } = new();
        [JsonProperty("datasets")] public List<Dataset> Datasets { get; set; } = new();
        [JsonProperty("items")] public List<Item> Items { get; set; } = new();
        [JsonProperty("annotations")] public List<Annotation> Annotations { get; set; } = new();
        [JsonProperty("training_requests")] public List<TrainingRequest> TrainingRequests { get; set; } = new();
        /// <summary>Pictures and logos by key: models/{id}/logo, datasets/{id}/logo, items/{id}, inferences/{id}.</summary>
        [JsonIgnore] public Dictionary<string, byte[]> Files { get; set; } = new();
        int NextId = 1000;

        public string NewId(string prefix) => prefix + (++NextId);
    }

    public class User
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("firstname")] public string Firstname { get; set; }
        [JsonProperty("apikey")] public string Apikey { get; set; }
    }

    public class Model
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        public bool Public { get; set; }
        [JsonProperty("user_id")] public string UserId { get; set; }
        /// <summary>User ids the model is shared with; sent as shared_with_me for the caller.</summary>
        [JsonProperty("shared_with")] public List<string> SharedWith { get; set; } = new();
        [JsonProperty("has_logo")] public bool HasLogo { get; set; }
        [JsonProperty("active_version_id")] public string ActiveVersionId { get; set; }
        [JsonProperty("can_inference")] public bool CanInference { get; set; }
        public string Kind { get; set; }
        [JsonProperty("has_tflite_model")] public bool HasTFLiteModel { get; set; }
        public string Config { get; set; }
        [JsonProperty("application_id")] public string ApplicationId { get; set; }
        [JsonProperty("privacy_enabled")] public bool PrivacyEnabled { get; set; }
        [JsonProperty("tf_input_width")] public int InputWidth { get; set; }
        [JsonProperty("tf_input_height")] public int InputHeight { get; set; }
        [JsonProperty("tf_input")] public List<int> Input { get; set; }
        /// <summary>Label i stands for colour channel i (0 red, 1 green, 2 blue).</summary>
        [JsonProperty("labels")] public List<string> Labels { get; set; } = new();
    }

    public class Inference
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        public string Extension { get; set; }
        [JsonProperty("user_id")] public string UserId { get; set; }
        [JsonProperty("privacy_enabled")] public bool PrivacyEnabled { get; set; }
        [JsonProperty("prediction")] public string Prediction { get; set; }
        [JsonProperty("confidence")] public float Confidence { get; set; }
        [JsonProperty("model_id")] public string ModelId { get; set; }
        [JsonProperty("model_version_id")] public string ModelVersionId { get; set; }
        [JsonProperty("error_reported")] public bool ErrorReported { get; set; }
        [JsonProperty("application_id")] public string ApplicationId { get; set; }
        [JsonProperty("result")] public string Result { get; set; }
        [JsonProperty("inference_items")] public List<InferenceItem> InferenceItems { get; set; } = new();
    }

    public class InferenceItem
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("prediction")] public string Prediction { get; set; }
        [JsonProperty("confidence")] public double Confidence { get; set; }
        [JsonProperty("inference_id")] public string InferenceId { get; set; }
        [JsonProperty("coordinates")] public string Coordinates { get; set; }
    }

    public class Dataset
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        public bool Public { get; set; }
        [JsonProperty("user_id")] public string UserId { get; set; }
        [JsonProperty("shared_with")] public List<string> SharedWith { get; set; } = new();
        [JsonProperty("has_logo")] public bool HasLogo { get; set; }
        [JsonProperty("content_type")] public string ContentType { get; set; }
        [JsonProperty("versions")] public List<DatasetVersion> Versions { get; set; } = new();
    }

    public class DatasetVersion
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        public List<Label> Labels { get; set; } = new();
        public List<Split> Splits { get; set; } = new();
        [JsonProperty("default_split")] public string DefaultSplit { get; set; }
    }

    public class Label
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        public string Color { get; set; }
    }

    public class Split
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }

    public class Item
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        public string Extension { get; set; }
        [JsonProperty("dataset_id")] public string DatasetId { get; set; }
        [JsonProperty("version_id")] public string VersionId { get; set; }
        /// <summary>Sent as "splits" (the split objects).</summary>
        [JsonProperty("split_ids")] public List<string> SplitIds { get; set; } = new();
    }

    public class Annotation
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("label_id")] public string LabelId { get; set; }
        [JsonProperty("item_id")] public string ItemId { get; set; }
        [JsonProperty("split_id")] public string SplitId { get; set; }
    }

    public class TrainingRequest
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("user_id")] public string UserId { get; set; }
        public string Classes { get; set; }
        public bool Strong { get; set; }
        public bool All { get; set; }
    }
}
