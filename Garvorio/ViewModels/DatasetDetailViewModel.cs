using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Garvorio.Models;
using Garvorio.Utils;

using Label = Garvorio.Models.Label;

namespace Garvorio.ViewModels
{
    /// <summary>
    /// Backs the dataset detail page: the items of one version, filtered by split and label and
    /// loaded page by page. The chosen dataset, version, labels and splits are published to
    /// Globals for the item urls, the annotations and the add-image page.
    /// </summary>
    public class DatasetDetailViewModel : BaseViewModel
    {
        const int PageSize = 30;
        // The next page number to fetch; a request number lets only the newest request fill Items.
        int _page;
        int _request;

        public Dataset Dataset { get; set; }
        public ObservableCollection<DatasetItem> Items { get; set; }
        public List<Label> Labels { get; set; }
        public List<DatasetSplit> Splits { get; set; }
        public Command LoadDatasetCommand { get; }

        // Items left before the end of the list when the next page is requested.
        public int RemainingThreshold => 5;

        public bool DatasetTypeSupported => Dataset.ContentType == Constants.DATASET_CONTENT_TYPE_IMAGES;
        public bool CanAddImages => Splits.Count > 0;
        public string VersionName => SelectedVersion?.Name;

        public string MainLabel
        {
            get
            {
                if (!DatasetTypeSupported)
                    return Constants.DATASET_TYPE_NOT_SUPPORTED;
                if (IsBusy)
                    return Constants.LOADING_DATA;
                if (!CanAddImages)
                    return Constants.NO_DATASET_SPLITS;
                return string.Empty;
            }
        }

        DatasetItem _selectedItem;
        public DatasetItem SelectedItem
        {
            get { return _selectedItem; }
            set { SetProperty(ref _selectedItem, value); }
        }

        DatasetSplit _selectedSplit;
        public DatasetSplit SelectedSplit
        {
            get { return _selectedSplit; }
            set { SetProperty(ref _selectedSplit, value); Globals.DefaultSplit = value; }
        }

        Label _selectedLabel;
        public Label SelectedLabel
        {
            get { return _selectedLabel; }
            set { SetProperty(ref _selectedLabel, value); Globals.SelectedLabel = value; }
        }

        DatasetVersion _selectedVersion;
        /// <summary>
        /// Setting a version replaces the labels and splits. The pickers get their new lists
        /// before their new selection, since a picker given a new list reports a selection of its
        /// own.
        /// </summary>
        public DatasetVersion SelectedVersion
        {
            get { return _selectedVersion; }
            set
            {
                _selectedVersion = value;
                Globals.DatasetId = Dataset.Id;
                Globals.VersionId = value?.Id;

                // Placeholders first: "All" (no label filter) and Unlabelled.
                Labels = new List<Label>
                {
                    new Label { Id = "All", Name = "All" },
                    new Label { Id = "Unlabelled", Name = Constants.LABEL_UNLABELLED }
                };
                Labels.AddRange(value?.Labels ?? new List<Label>());
                Globals.Labels = Labels;
                OnPropertyChanged(nameof(Labels));
                SelectedLabel = Labels[0];

                Splits = value?.Splits ?? new List<DatasetSplit>();
                Globals.Splits = Splits;
                OnPropertyChanged(nameof(Splits));
                SelectedSplit = Splits.FirstOrDefault(s => s.Name == value.DefaultSplit) ?? Splits.FirstOrDefault();

                OnPropertyChanged(nameof(SelectedVersion));
                OnPropertyChanged(nameof(VersionName));
                OnPropertyChanged(nameof(CanAddImages));
                OnPropertyChanged(nameof(MainLabel));
            }
        }

        public DatasetDetailViewModel(Dataset dataset)
        {
            Dataset = dataset;
            Items = new ObservableCollection<DatasetItem>();
            // Newest version first, the order of the page's version sheet.
            SelectedVersion = dataset.Versions?.OrderByDescending(v => v.CreatedAt).FirstOrDefault();
            LoadDatasetCommand = new Command(async () => await GetItems(true));
        }

        /// <summary>
        /// Publishes this page's dataset, version, labels and splits again, since another page may
        /// have changed them.
        /// </summary>
        public void UpdateLabels()
        {
            Globals.DatasetId = Dataset.Id;
            Globals.VersionId = SelectedVersion?.Id;
            Globals.Labels = Labels;
            Globals.Splits = Splits;
            Globals.DefaultSplit = SelectedSplit;
            Globals.SelectedLabel = SelectedLabel;
        }

        /// <summary>
        /// reset clears Items and fetches the first page; otherwise the next page is appended
        /// (skipped while a load runs). Without a split, or for an unsupported dataset type (whose
        /// pickers still report their first selection), there is nothing to fetch.
        /// </summary>
        public async Task GetItems(bool reset)
        {
            if (!reset && IsBusy)
                return;
            var request = ++_request;
            if (reset)
            {
                _page = 0;
                Items.Clear();
            }
            IsBusy = SelectedSplit != null && DatasetTypeSupported;
            OnPropertyChanged(nameof(MainLabel));
            if (!IsBusy)
                return;

            var endpoint = $"{Constants.DATASETS_ENDPOINT}/{Dataset.Id}/{Constants.DATASETS_VERSIONS_ENDPOINT}/{SelectedVersion.Id}/{Constants.DATASETS_ITEMS_ENDPOINT}"
                + $"?{Constants.URL_PAGESIZE}={PageSize}&{Constants.URL_PAGECOUNT}={_page}&{Constants.URL_SPLIT_ID}={SelectedSplit.Id}";
            var labelId = SelectedLabel?.Id;
            if (labelId == "Unlabelled")
            {
                endpoint += $"&{Constants.URL_ONLY_UNLABELLED}=true";
            }
            else if (labelId != null && labelId != "All")
            {
                endpoint += $"&{Constants.URL_LABEL_ID}={labelId}";
            }

            IEnumerable<DatasetItem> items = null;
            try
            {
                items = await DataStore.GetItemsAsync<DatasetItem>(true, endpoint);
            }
            catch (Exception)
            {
            }

            // A newer request (another filter or version) has taken over.
            if (request != _request)
                return;
            if (items != null)
            {
                foreach (var item in items)
                    Items.Add(item);
                _page++;
            }
            IsBusy = false;
            OnPropertyChanged(nameof(MainLabel));
        }
    }
}
