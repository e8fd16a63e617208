using System.Collections.Generic;
using Garvorio.Models;

namespace Garvorio.Utils
{
    public static class Globals
    {
        /// <summary>
        /// Id of dataset of current task
        /// </summary>
        public static string DatasetId;

        /// <summary>
        /// Id of version of dataset of current task
        /// </summary>
        public static string VersionId;

        /// <summary>
        /// Active labels of current task
        /// </summary>
        public static List<Label> Labels { get; set; }
        public static List<DatasetSplit> Splits;

        /// <summary>
        /// The chosen split for labelling
        /// </summary>
        public static DatasetSplit DefaultSplit;

        /// <summary>
        /// The label chosen for labelling
        /// </summary>
        public static Label SelectedLabel;

        /// <summary>
        /// The number of operations currently holding off uploads. ModelsViewModel raises it for
        /// the length of a sync. As a counter, overlapping operations do not clear each other.
        /// </summary>
        public static int PreventUploadCount;
    }
}
