/*
 * Describes a trained model and its local lifecycle on the device. The metadata flags decide
 * whether a platform build exists. Per-platform file paths decide whether it is downloaded and
 * installed, and the installed version id lives in device Preferences instead of the model record.
 * iOS uses Core ML files in LocalApplicationData, Android uses a TFLite file plus a labels file in
 * MyDocuments, and any other platform has no download path and always counts as installed. The
 * Config JSON also supplies per-label display colours.
 */
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Utils = Garvorio.Utils.Utils;
using Newtonsoft.Json;
using System.Collections.Generic;
using SQLite;

namespace Garvorio.Models
{
    public class Model : Shareable
    {
        public string Classes { get; set; }
        public float Precision { get; set; }
        public float Recall { get; set; }
        public float Accuracy { get; set; }

        [JsonProperty("active_version_id")]
        public string ActiveVersionId { get; set; }

        /// <summary>
        /// Stored in Xamarin.Essentials Preferences under Id + "-installed" (Id "m1" gives
        /// "m1-installed"), so it survives outside the SQLite table. It reads as an empty string
        /// when nothing has been set.
        /// </summary>
        [Ignore]
        public string InstalledVersionId
        {
            get
            {
                return Preferences.Get(Id + "-installed", string.Empty);
            }
            set
            {
                Preferences.Set(Id + "-installed", value);
            }
        }

        [JsonProperty("can_inference")]
        public bool CanInference { get; set; }
        public string Kind { get; set; }
        [JsonProperty("has_ml_model")]
        public bool HasMLModel { get; set; }
        [JsonProperty("has_tflite_model")]
        public bool HasTFLiteModel { get; set; }

        [JsonProperty("application_id")]
        public string ApplicationId { get; set; }

        [JsonProperty("privacy_enabled")]
        public bool PrivacyEnabled { get; set; }

        [JsonProperty("tf_input_width")]
        public int TFInputWidth { get; set; }
        [JsonProperty("tf_input_height")]
        public int TFInputHeight { get; set; }
        /// <summary>
        /// Kept out of the table because SQLite cannot store a list, while the width and height
        /// integers are stored.
        /// </summary>
        [JsonProperty("tf_input"), Ignore]
        public List<int> TFInput { get; set; }

        public bool HasAndroidModel
        {
            get
            {
                return HasTFLiteModel;
            }
        }

        /// <summary>
        /// iOS needs the Core ML flag. Every other platform, not only Android, falls through to the
        /// TFLite flag.
        /// </summary>
        public bool IsInstallable
        {
            get
            {
                if (Device.RuntimePlatform == "iOS")
                {
                    return HasMLModel;
                }
                else
                {
                    return HasAndroidModel;
                }
            }
        }

        /// <summary>
        /// On platforms other than iOS and Android the path is null, and File.Exists returns false
        /// for null, so the model never counts as downloaded there.
        /// </summary>
        public bool IsDownloaded(string id)
        {
            string path = DownloadFileName(id);
            return File.Exists(path);
        }

        /// <summary>
        /// On iOS, installed means the compiled .mlmodelc directory exists, not the downloaded
        /// .mlmodel file. On Android, both the .tflite file and the labels file must exist.
        /// </summary>
        public bool IsInstalled(string id)
        {
            if (Device.RuntimePlatform == "iOS")
            {
                return Directory.Exists(CompiledFileName(id));
            }
            else if (Device.RuntimePlatform == "Android")
            {
                System.Console.WriteLine("IsInstalled");
                string modelPath = DownloadFileName(id);
                System.Console.WriteLine(File.Exists(modelPath));
                string labelsPath = LabelsFileName(id);
                System.Console.WriteLine(File.Exists(modelPath));
                return File.Exists(modelPath) && File.Exists(labelsPath);
            }
            else
            {
                return true;
            }
        }

        public string DownloadFileName(string id)
        {
            if (Device.RuntimePlatform == "iOS")
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), id + ".mlmodel");
            }
            else if (Device.RuntimePlatform == "Android")
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), id + ".tflite");
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// The labels file always goes to MyDocuments whatever the platform, and its extension
        /// follows Kind. Id "m1" gives "m1.names" for object_detection and "m1.txt" otherwise.
        /// </summary>
        public string LabelsFileName(string id)
        {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), id + "." + LabelsFileExtension);
        }

        public string CompiledFileName(string id)
        {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), id + ".mlmodelc");
        }

        public string PlaceholderImage
        {
            get
            {
                return "garvorio_placeholder.png";
            }
        }

        [JsonIgnore]
        public string LogoURL // download url
        {
            get
            {
                // Without HasLogo the bundled placeholder name is returned instead of a URL, so
                // image bindings always get a value.
                if (HasLogo)
                {
                    return Utils.Utils.BaseUrl + "/" + "models/" + Id + "/download/logo";
                }
                return PlaceholderImage;
            }
        }

        public string LabelsFileExtension
        {
            get
            {
                string extension = "txt";
                if (Kind == "object_detection")
                {
                    extension = "names";
                }
                return extension;
            }
        }

        public string Config { get; set; }

        public Dictionary<string, Xamarin.Forms.Color> GetColors()
        {
            // Keys are label names and values are colours parsed from hex strings, so an entry
            // that is not valid hex fails in FromHex.
            Dictionary<string, Xamarin.Forms.Color> colors = new Dictionary<string, Xamarin.Forms.Color>();
            // The config holds hex strings per label, e.g. {"cat": "#FF0000"}; a duplicate key
            // would make Add throw. A model without a config gets no colours.
            Config config = string.IsNullOrEmpty(Config) ? null : JsonConvert.DeserializeObject<Config>(Config);
            if (config != null)
            {
                foreach (KeyValuePair<string, string> entry in config.Colors)
                {
                    colors.Add(entry.Key, Xamarin.Forms.Color.FromHex(entry.Value));
                }
            }

            return colors;
        }
    }
}
