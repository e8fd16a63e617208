/*
 * Shows one dataset's items in a paged collection view and passes user actions to the shared view
 * model. The constructor disables adding images unless the dataset is shared with the user or
 * owned by the stored user id. It then wires the selection and infinite-scroll commands, and loads
 * the dataset only when its type is supported. Label, split and version changes all call
 * GetItems(true), while reaching the scroll threshold calls GetItems(false). Selecting an item
 * pushes a detail page built from that item, the items loaded so far and the labels.
 */
using System;
using System.Threading.Tasks;
using FontAwesome;
using Garvorio.Models;
using Garvorio.Utils;
using Garvorio.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Collections.Generic;
using Xamarin.CommunityToolkit.UI.Views;

namespace Garvorio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DatasetDetailPage : BaseContentPage
    {
        private readonly DatasetDetailViewModel viewModel;
        public Command ItemSelected { get; set; }
        public DatasetDetailPage(DatasetDetailViewModel viewModel)
        {
            InitializeComponent();

            DoSync = false;
            BindingContext = this.viewModel = viewModel;
            Dataset dataset = viewModel.Dataset;
            Title = dataset.Name;

            if (!(dataset.SharedWithMe || dataset.UserId == Preferences.Get("userid", String.Empty)))
            {
                AddImageClickedButton.IsEnabled = false;
                FloatingAddImageButton.IsEnabled = false;
                FloatingAddImageButton.BackgroundColor = Utils.Constants.GARVORIO_DISABLED_COLOR;
            }

            ItemSelected = new Command(async () => await OpenSelectedItem());

            //Threshold for determining when to begin requesting the next page.
            ItemCollectionView.RemainingItemsThreshold = viewModel.RemainingThreshold;
            ItemCollectionView.RemainingItemsThresholdReachedCommand = new Command(async () => await LoadMore());

            // For unsupported types the pickers are hidden and the constructor returns early, so
            // LoadDatasetCommand never runs and OnAppearing also skips its label refresh.
            if (!viewModel.DatasetTypeSupported)
            {
                SplitPicker.IsVisible = false;
                LabelPicker.IsVisible = false;
                return;
            }

            viewModel.LoadDatasetCommand.Execute(null);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (viewModel.DatasetTypeSupported)
            {

                //Set the selected item to null on reload. Otherwise, our listener is
                //not registered until a user selects this.
                ItemCollectionView.SelectedItem = null;
                viewModel.UpdateLabels();
            }
        }

        private async Task LoadMore()
        {
            await viewModel.GetItems(false);
        }

        private async Task OpenSelectedItem()
        {
            // ToList hands the detail page its own list of the items loaded so far, so later
            // paging on this page does not change the list it was given.
            var detail = new DatasetItemDetailPage(new DatasetItemDetailViewModel(viewModel.SelectedItem, viewModel.Items.ToList(), viewModel.Labels));
            await Navigation.PushAsync(detail);
        }

        void ItemCollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection in OnAppearing can raise this with an empty selection, and
            // the count check keeps that from opening a page.
            if (e.CurrentSelection.Count > 0)
            {
                viewModel.SelectedItem = (DatasetItem)e.CurrentSelection[0];
                ItemSelected.Execute(null);
            }
        }

        async void AddImageClicked(object sender, EventArgs e)
        {
            // When CanAddImages is false, an alert tells the user to add dataset splits first
            // instead of opening the add page.
            if (viewModel.CanAddImages)
            {
                var newPage = new AddDatasetItemPage();
                await Navigation.PushAsync(newPage);
            }
            else
            {
                await DisplayAlert("No dataset splits", "Start by adding some dataset splits online at app.example.", "OK");
            }
        }

        async void SelectLabelClicked(object sender, EventArgs e)
        {
            // Both pickers refetch with the same true argument that a version change uses, unlike
            // the false passed for scroll paging.
            await viewModel.GetItems(true);
        }

        async void SelectSplitClicked(object sender, EventArgs e)
        {
            await viewModel.GetItems(true);
        }

        async void ChangeVersion(object sender, EventArgs e)
        {
            // Versions are sorted newest first and at most five are offered; with 3 versions,
            // maxVersions drops to 3 so the loop stays within range.
            var versions = viewModel.Dataset.Versions.OrderByDescending(v => v.CreatedAt).ToList();

            var length = versions.Count;
            var maxVersions = 5;
            if (length < maxVersions)
            {
                maxVersions = length;
            }

            var versionNames = new List<String>();
            for (var idx = 0; idx < maxVersions; idx++)
            {
                versionNames.Add(versions[idx].Name);
            }

            String versionName = await DisplayActionSheet("Select Version", "Cancel", null, versionNames.ToArray());
            // The chosen text is matched against the full sorted list and the first equal name
            // wins, so duplicate names resolve to the newest version.
            foreach (DatasetVersion version in versions)
            {
                if (version.Name == versionName)
                {
                    viewModel.SelectedVersion = version;
                    await viewModel.GetItems(true);
                    break;
                }
            }
        }
    }
}
