/*
 * Drives one model's detail page: it holds the model, the latest Inference and the latest
 * Detection, and runs classification (Infer) or object detection (Detect). Each prediction runs
 * on-device through the IPredictionService when the per-model UseLocal preference or the
 * forceOffline flag is set, and on the server through RestService otherwise. Local results get a
 * generated id and metadata, are saved to Db (only a stripped copy when privacy is enabled), and
 * the photo is written to storage. InstallModel downloads platform model and label files, removes
 * the previous version's files, records the installed version and reloads the prediction service.
 * Derived properties are kept current by the setters of the properties they depend on, which raise
 * their change notifications by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using Xamarin.Essentials;
using Xamarin.Forms;
using Garvorio.Models;
using Garvorio.Services;
using Garvorio.Utils;
using System.IO;
using Plugin.Media.Abstractions;
using Newtonsoft.Json;

namespace Garvorio.ViewModels
{
    public class ModelDetailViewModel : BaseViewModel
    {

        /// <summary>
        /// Resolved once per view model and shared by installation, the constructor's preload and
        /// local predictions.
        /// </summary>
        private IPredictionService _predictionService = DependencyService.Get<IPredictionService>();

        public Model Model { get; set; }

        private bool _isInstalling;
        private string inferenceTime = string.Empty;
        private string loadTime = string.Empty;
        private string totalTime = string.Empty;
        private Inference _inference;
        private bool _showCachedImage;
        private Detection detection;
        private bool _inferenceEnabled;
        private bool _actionBtnVisible = false;

        public bool IsInstalling
        {
            get { return _isInstalling; }
            set { SetProperty(ref _isInstalling, value); }
        }

        public string InferenceTime
        {
            get { return inferenceTime; }
            set { SetProperty(ref inferenceTime, value); }
        }

        public string LoadTime
        {
            get { return loadTime; }
            set { SetProperty(ref loadTime, value); }
        }

        public string TotalTime
        {
            get { return totalTime; }
            set { SetProperty(ref totalTime, value); }
        }

        public string Prediction
        {
            // Null until an inference exists; it reads the field directly, so it reflects the last
            // assignment to Inference.
            get { return _inference?.Prediction; }
        }
        public string Confidence
        {
            get { return Inference?.Confidence.ToString(); }
        }

        /// <summary>
        /// The setter does not compare values, so assigning the same object again still notifies
        /// the dependent properties.
        /// </summary>
        public Inference Inference
        {
            get { return _inference; }
            set
            {
                _inference = value;
                OnPropertyChanged("Confidence");
                OnPropertyChanged("Prediction");
                OnPropertyChanged("ActionBtnIsVisible");

            }

        }

        public bool UseLocal
        {
            get
            {
                // Stored in Preferences under the model's own id, defaulting to false (remote), so
                // the choice persists per model; Model must be non-null here.
                return Preferences.Get(Model.Id, false);
            }
            set
            {
                Preferences.Set(Model.Id, value);
                OnPropertyChanged("ConfidenceIsVisible");
            }
        }

        public bool ShowCachedImage
        {
            get
            {
                return _showCachedImage;
            }
            set
            {
                // Set to true by the constructor and to false by Detect, which makes
                // PredictionFrame switch from the stored image to drawn boxes.
                _showCachedImage = value;
                OnPropertyChanged("ShowCachedImage");
                OnPropertyChanged("ShowDetectionView");
            }
        }

        public bool ShowDetectionView {
            get
            {
                return !ShowCachedImage;
            }
        }

        public bool ConfidenceIsVisible
        {
            get
            {
                return IsClassification;
            }
        }

        public Detection Detection
        {
            get { return detection; }
            set { SetProperty(ref detection, value); }
        }


        public bool InferenceVisible
        {
            get { return Model.CanInference; }
        }

        public bool InferenceEnabled
        {
            get
            {
                return _inferenceEnabled;
            }
            set
            {
                _inferenceEnabled = value;
                OnPropertyChanged("InferenceEnabled");
                OnPropertyChanged("GalleryButtonEnabled");
                OnPropertyChanged("CameraButtonEnabled");
            }
        }

        public bool GalleryButtonEnabled
        {
            get
            {
                return InferenceEnabled;
            }
        }

        public bool CameraButtonEnabled
        {
            get
            {
                return InferenceEnabled;
            }
        }

        public bool ActionBtnIsVisible
        {
            get {
                // Derived from the inference's prediction and notified by the Inference setter;
                // unlike ActionBtnVisible below, it has no stored value of its own.
                return !string.IsNullOrEmpty(Prediction);
            }
        }

        public bool ActionBtnVisible {
            get
            {
                return _actionBtnVisible;
            }
            set
            {
                SetProperty(ref _actionBtnVisible, value);
            }
        }

        public bool ModelNeeded
        {
            get { return !InferenceVisible; }
        }

        public string ModelNeededText
        {
            get { return "Upload a trained model so you can start making predictions..."; }
        }

        public bool IsClassification
        {
            get { return !IsDetection; }
        }

        public bool IsDetection
        {
            get
            {
                // Null-safe, so with no model IsDetection is false and IsClassification is true;
                // text classification models also count as classification.
                return Model?.Kind == Constants.OBJECT_DETECTION;
            }
        }

        public bool IsTextClassification
        {
            get
            {
                // Unlike IsDetection this dereferences Model directly and needs a non-null model.
                return Model.Kind == Constants.TEXTCLASSIFICATION_KIND;
            }
        }

        public bool NotTextClassification
        {
            get
            {
                return !IsTextClassification;
            }
        }

        public string ToolbarLbl
        {
            get
            {
                // Three states: not installed gives "Install", installed and remote gives "Use
                // local", installed and local gives "Use remote".
                if (Model.IsInstalled(Model.InstalledVersionId))
                {
                    if (UseLocal == false)
                        return "Use local";
                    return "Use remote";
                }
                return "Install";
            }
        }

        //Color map for object detection
        public Dictionary<string, Color> Colors { get; set; }


        public ModelDetailViewModel(Model model = null)
        {
            Title = model?.Name;
            Model = model;

            // The colour map used by PredictionFrame is built only for detection models and stays
            // null otherwise.
            if (IsDetection)
                Colors = model?.GetColors();

            if (Model != null && (IsClassification || IsDetection))
            {
                // An installed model is loaded into the prediction service before any photo is
                // taken, so a switch to local or an offline prediction finds it.
                if (Model.IsInstalled(Model.InstalledVersionId))
                    _predictionService.InitDownloadedModel(Model);
            }
            // Starts on the cached-image view so PredictionFrame shows the stored image until
            // Detect runs.
            ShowCachedImage = true;
        }

        public async Task ReportWrongPrediction()
        {

            // Needs an existing Inference; only the server copy is updated, not the local Db
            // record.
            Inference.ErrorReported = true;
            await RestService.Update<Inference> (Inference);

        }

        public async Task Infer(MediaFile file, bool forceOffline)
        {
            // forceOffline takes the local path even when UseLocal is false.
            if (UseLocal || forceOffline)
            {
                using (var stream = file.GetStream())
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();


                    // The stopwatch measures only this on-device call, not the saving that
                    // follows.
                    var inf = await _predictionService.ClassifyImage(stream);
                    timer.Stop();
                    // As in Detect, the id is generated locally and StorageId reuses it.
                    inf.Id = Guid.NewGuid().ToString();
                    inf.StorageId = inf.Id;
                    inf.ModelId = Model.Id;
                    inf.ModelVersionId = Model.InstalledVersionId;
                    // Falls back to an empty string when no user id was ever stored.
                    inf.UserId = Preferences.Get(Constants.PREFS_USERID, string.Empty);
                    var filename = Utils.Utils.FilenameFromPath(file.Path);
                    inf.Name = Utils.Utils.GetFilename(filename);
                    inf.Extension = Utils.Utils.GetExtension(filename);
                    inf.ApplicationId = Model.ApplicationId;
                    inf.InferenceTime = timer.Elapsed.ToString();
                    inf.InferenceHost = Utils.Utils.GetInferenceHost();
                    inf.Path = file.Path;
                    // Assigning here, before saving, raises Prediction, Confidence and
                    // ActionBtnIsVisible so the page updates even if a save step fails later.
                    Inference = inf;

                    // With privacy enabled only the stripped copy is saved and the photo is not
                    // written to storage.
                    if (Model.PrivacyEnabled)
                    {
                        var privacyInference = CreatePrivacyInference(inf);
                        await Db.Save<Inference>(privacyInference);

                    }
                    else
                    {
                        await Db.Save<Inference>(Inference);

                        // The classifier has already read the stream, so it is rewound before the
                        // photo is copied out.
                        stream.Position = 0;
                        await Utils.Utils.SaveFile(Inference.StorageName, stream);

                    }
                }
            }
            else
            {
                // The server returns the full inference; nothing is saved locally on this path.
                Inference = await RestService.Infer<Inference>(Model.Id, file);
            }
        }

        /// <summary>
        /// Keeps ids, timing and host only; Prediction, Name, Extension and Path are left unset,
        /// and the copy shares the original Id and StorageId.
        /// </summary>
        private Inference CreatePrivacyInference(Inference inf)
        {
            return new Inference
            {
                UserId = inf.UserId,
                InferenceTime = inf.InferenceTime,
                InferenceHost = inf.InferenceHost,
                ApplicationId = inf.ApplicationId,
                ModelId = inf.ModelId,
                ModelVersionId = inf.ModelVersionId,
                PrivacyEnabled = true,
                StorageId = inf.StorageId,
                Id = inf.Id
            };
        }

        public async Task InstallModel(bool update = false)
        {
            // Returns early when the recorded version is installed, unless update forces a
            // reinstall; an exception from any later step propagates and leaves IsInstalling true
            // and InstalledVersionId unchanged.
            if (Model.IsInstalled(Model.InstalledVersionId) && !update)
                return;
            IsInstalling = true;
            // On any platform other than iOS and Android neither branch runs, yet the active
            // version is still recorded and the service reinitialised below.
            if (Device.RuntimePlatform == "iOS")
            {
                // Download the Core ML model.
                var downloadResult = await RestService.Download(Model.Id, "mlmodel");
                using (var fileStream = new FileStream(Model.DownloadFileName(Model.ActiveVersionId), FileMode.Create, FileAccess.Write))
                {
                    // The download is first written to a file named for the active version before
                    // compiling.
                    downloadResult.CopyTo(fileStream);
                }

                // Compile it into the final format.
                _predictionService.CompileStream(downloadResult, Model.DownloadFileName(Model.ActiveVersionId), Model.ActiveVersionId);
                // The downloaded stream is disposed after compiling, and the label download below
                // reuses the variable.
                downloadResult.Dispose();

                // Download the labels, if any.
                if (Model.Kind == Constants.OBJECT_DETECTION)
                {
                    downloadResult = await RestService.Download(Model.Id, "names");
                    using (var fileStream = new FileStream(Model.LabelsFileName(Model.ActiveVersionId), FileMode.Create, FileAccess.Write))
                    {
                        downloadResult.CopyTo(fileStream);
                    }
                    downloadResult.Dispose();
                }

                // Remove the files we don't need anymore.
                if (File.Exists(Model.DownloadFileName(Model.ActiveVersionId)))
                {
                    File.Delete(Model.DownloadFileName(Model.ActiveVersionId));
                }

                // InstalledVersionId still names the previous version here. It is set to
                // ActiveVersionId only after both platform branches; the same version is kept.
                if (Model.InstalledVersionId != Model.ActiveVersionId && Directory.Exists(Model.CompiledFileName(Model.InstalledVersionId)))
                {
                    // Deletes the old compiled directory recursively.
                    Directory.Delete(Model.CompiledFileName(Model.InstalledVersionId), true);
                }
            }
            else if (Device.RuntimePlatform == "Android")
            {
                // Download the model.
                var downloadResult = await RestService.Download(Model.Id, "tflite");
                // On Android the downloaded tflite file itself is the installed model, so it is
                // kept under the active version's name.
                using (var fileStream = new FileStream(Model.DownloadFileName(Model.ActiveVersionId), FileMode.Create, FileAccess.Write))
                {
                    downloadResult.CopyTo(fileStream);
                }
                downloadResult.Dispose();

                // Download the labels, if any.
                if (Model.Kind == Constants.OBJECT_DETECTION)
                {
                    downloadResult = await RestService.Download(Model.Id, "names");
                    using (var fileStream = new FileStream(Model.LabelsFileName(Model.ActiveVersionId), FileMode.Create, FileAccess.Write))
                    {
                        downloadResult.CopyTo(fileStream);
                    }
                }
                else
                {
                    // Classification models fetch a "labels" file while detection models fetch
                    // "names"; both are written to the same labels file name.
                    downloadResult = await RestService.Download(Model.Id, "labels");
                    using (var fileStream = new FileStream(Model.LabelsFileName(Model.ActiveVersionId), FileMode.Create, FileAccess.Write))
                    {
                        downloadResult.CopyTo(fileStream);
                    }
                }
                downloadResult.Dispose();

                // Remove the files we don't need anymore.
                if (Model.InstalledVersionId != Model.ActiveVersionId && File.Exists(Model.DownloadFileName(Model.InstalledVersionId)))
                {
                    // This removes the previous version's model and labels; the new files are
                    // saved under ActiveVersionId, so the same version is kept.
                    File.Delete(Model.DownloadFileName(Model.InstalledVersionId));
                }

                if (Model.InstalledVersionId != Model.ActiveVersionId && File.Exists(Model.LabelsFileName(Model.InstalledVersionId)))
                {
                    File.Delete(Model.LabelsFileName(Model.InstalledVersionId));
                }
            }

            // Record the installed version.
            Model.InstalledVersionId = Model.ActiveVersionId;
            // Re-initialize the prediction service.
            _predictionService.InitDownloadedModel(Model);
            // Reached only when every download and file step succeeded.
            IsInstalling = false;
        }

        public async Task Detect(MediaFile file, bool forceOffline)
        {
            // Switching off the cached image first makes PredictionFrame draw boxes for this
            // detection.
            ShowCachedImage = false;
            if (UseLocal || forceOffline)
            {
                using (var stream = file.GetStream())
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    // Detection is assigned before the new Inference exists, so the frame's
                    // drawing and the text summary use the same result.
                    Detection = await _predictionService.ObjectDetection(stream);
                    Inference = new Inference();
                    Inference.Id = Guid.NewGuid().ToString();
                    Inference.StorageId = Inference.Id;
                    Inference.Prediction = GenerateDetectionPrediction(Detection);
                    // The timer stops after the prediction text is built, so InferenceTime
                    // includes that step.
                    timer.Stop();
                    Inference.ModelId = Model.Id;
                    Inference.ModelVersionId = Model.InstalledVersionId;
                    Inference.UserId = Preferences.Get(Constants.PREFS_USERID, string.Empty);
                    var filename = Utils.Utils.FilenameFromPath(file.Path);
                    Inference.Name = Utils.Utils.GetFilename(filename);
                    Inference.Extension = Utils.Utils.GetExtension(filename);
                    Inference.ApplicationId = Model.ApplicationId;
                    Inference.InferenceTime = timer.Elapsed.ToString();
                    Inference.InferenceHost = Utils.Utils.GetInferenceHost();
                    Inference.Path = file.Path;
                    // Notify bindings of the filled-in inference.
                    Inference = Inference;

                    if (Model.PrivacyEnabled)
                    {
                        var privacyInference = CreatePrivacyInference(Inference);
                        await Db.Save<Inference>(privacyInference);
                    }
                    else
                    {
                        // Save it.
                        await Db.Save<Inference>(Inference);

                        // Detection items are created for the inference and each one is saved only
                        // after the inference itself has been saved; privacy mode saves none of
                        // them.
                        Inference.InferenceItems = Detection.InferenceItems(Inference);
                        foreach(InferenceItem item in Inference.InferenceItems)
                        {
                            await Db.Save<InferenceItem>(item);
                        }

                        // Rewound because detection has read the stream.
                        stream.Position = 0;
                        await Utils.Utils.SaveFile(Inference.StorageName, stream);
                    }
                }
            }
            else
            {
                Stopwatch timer = new Stopwatch();
                timer.Start();
                // On the remote path the stopwatch covers the network call and the JSON parsing
                // below; only this path sets the InferenceTime property.
                var inference = await RestService.Infer<Inference>(Model.Id, file);
                // The server sends the detection as a JSON string in Result, which is parsed into
                // Detection for drawing.
                Detection = JsonConvert.DeserializeObject<Detection>(inference.Result);
                // The prediction text is rebuilt on the device from the parsed counts, replacing
                // any text the server sent.
                inference.Prediction = GenerateDetectionPrediction(Detection);
                Inference = inference;
                timer.Stop();
                InferenceTime = timer.Elapsed.ToString();
            }
        }
        /// <summary>
        /// Builds one "label: total" line per class with a positive total, e.g. car 2 and person 0
        /// give "car: 2\n"; a null detection or count list gives an empty string, which hides the
        /// action button.
        /// </summary>
        private string GenerateDetectionPrediction(Detection det)
        {
            var prediction = string.Empty;

            if (det != null && det.Count != null) {
                foreach (ClassCount c in det.Count)
                {
                    if (c.Total > 0)
                    {
                        prediction += string.Format("{0}: {1}\n", c.Label, c.Total);
                    }
                }
            }
            return prediction;
        }
    }
}
