/*
 * Shared constant values for the app: query-parameter names, REST endpoint path segments,
 * user-facing messages, preference keys, timeouts, model-kind strings and the API address parts.
 * Preference keys are the names under which Xamarin.Essentials Preferences stores user and sync
 * data, so renaming one orphans values already saved on devices.
 */
namespace Garvorio.Utils
{
    public static class Constants
    {
        public const string URL_PAGESIZE = "pageSize";
        public const string URL_PAGECOUNT = "pageCount";
        public const string URL_SPLIT_ID = "splitId";
        public const string URL_LABEL_ID = "labelId";
        public const string URL_ONLY_UNLABELLED = "onlyUnlabelled";

        public const string MODELS_ENDPOINT = "models";
        public const string USERS_ENDPOINT = "users";
        public const string DATASETS_ENDPOINT = "datasets";
        public const string DATASETS_VERSIONS_ENDPOINT = "versions";
        public const string DATASETS_ITEMS_ENDPOINT = "items";

        public const string TRAINING_REQUESTS_ENDPOINT = "trainingrequests";
        public const string INFERENCE_ENDPOINT = "inferences";

        public const string LOADING_DATA = "Loading your data...";
        public const string NO_DATASET_SPLITS = "Start by adding some dataset splits online at app.imagecloud.example.";
        public const string LABEL_UNLABELLED = "Unlabelled";
        public const string API_UPLOAD = "upload";
        public const string API_DOWNLOAD = "download";

        public const string AUTHORIZATION_HEADER = "Authorization";
        /// <summary>
        /// Compared with Model.Kind to pick the detection paths in ModelDetailViewModel; any other
        /// kind is treated as classification there.
        /// </summary>
        public const string OBJECT_DETECTION = "object_detection";
        public const string TEXTCLASSIFICATION_KIND = "nlp";


        /// <summary>
        /// PREFS_USERNAME and PREFS_APIKEY are read by the ModelsViewModel constructor and passed
        /// to RestService.UpdateAuthentication.
        /// </summary>
        public const string PREFS_USERNAME = "username";
        public const string PREFS_APIKEY = "apikey";
        public const string PREFS_NAME = "name";
        public const string PREFS_FIRSTNAME = "firstname";
        public const string PREFS_EMAIL = "email";
        /// <summary>
        /// Read to fill UserId on local inferences and to filter the "My Models" list.
        /// </summary>
        public const string PREFS_USERID = "userid";
        public const string PREFS_MODELS_MIGRATED = "models_migrated";
        public const string PREFS_WIFI_ONLY = "wifi_only";
        /// <summary>
        /// Stored as a DateTime after each load attempt and compared by
        /// ModelsViewModel.DataRefreshNeeded.
        /// </summary>
        public const string PREFS_LAST_SYNC_TIME = "last_sync_time";

        /// <summary>
        /// A refresh is needed only when strictly more than this many seconds have passed: 61
        /// seconds gives true, exactly 60 gives false.
        /// </summary>
        public const int DATA_REFRESH_INTERVAL_SECONDS = 60;

        public const string DATASET_CONTENT_TYPE_IMAGES = "images";
        public const string DATASET_TYPE_NOT_SUPPORTED = "This dataset type is not supported on mobile";
        public const int DATASET_IMAGE_RESIZE = 512;

        public const string GARVORIO_PLACEHOLDER = "garvorio_placeholder.png";
        public const int BOXES_PER_CELL = 3;

        public const int REACHABLE_TIMEOUT = 3500;
        public const int DOWNLOAD_TIMEOUT = 10;
        public const int DEFAULT_HTTP_TIMEOUT = 100000;
        public const string EXTENSION_JPG = "jpg";

        public const string Protocol = "https";
        public const string Host = "api.imagecloud.example";
        public const string Port = "";

        /// <summary>
        /// Read-only static fields rather than constants because Xamarin.Forms.Color values are
        /// built at run time from hex strings.
        /// </summary>
        public static readonly Xamarin.Forms.Color GARVORIO_COLOR = Xamarin.Forms.Color.FromHex("#0a8fcf");
        public static readonly Xamarin.Forms.Color GARVORIO_DISABLED_COLOR = Xamarin.Forms.Color.FromHex("#dbf2fd");

        public const string APPCENTER_KEY_IOS = "<APPCENTER_IOS_KEY>";
        public const string APPCENTER_KEY_ANDROID = "<APPCENTER_ANDROID_KEY>";



    }
}
