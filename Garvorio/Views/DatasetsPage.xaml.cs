/*
 * Lists datasets from a DatasetsViewModel, loading them on first appearance while the list is
 * empty, and opens a detail page for a chosen dataset. Both selection handlers go through
 * GoToDetailCommand, which pushes DatasetDetailPage with a new DatasetDetailViewModel.
 */
using Garvorio.Models;
using Garvorio.ViewModels;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PancakeView;
using Xamarin.Forms.Xaml;

namespace Garvorio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DatasetsPage : BaseContentPage
    {
        DatasetsViewModel viewModel;
        public Command<Dataset> GoToDetailCommand { get; set; }

        public DatasetsPage()
        {
            InitializeComponent();

            BindingContext = viewModel = new DatasetsViewModel();
            Title = "Datasets";
            GoToDetailCommand = new Command<Dataset>(async dataset => await OnItemSelected(dataset)); 
        }

        async void AddItem_Clicked(object sender, EventArgs e)
        {
            // Wrapped in a NavigationPage so the modal page has its own navigation stack.
            await Navigation.PushModalAsync(new NavigationPage(new NewDatasetPage()));
        }
        async Task OnItemSelected(Dataset dataset)
        {
            var viewModel = new DatasetDetailViewModel(dataset);
            await Navigation.PushAsync(new DatasetDetailPage(viewModel));
        }
        void ItemCollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection in OnAppearing raises this event with nothing selected, and
            // this check skips that case.
            if (e.CurrentSelection.Count > 0)
            {
                var item = (Dataset)e.CurrentSelection[0];
                GoToDetailCommand.Execute(item);
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Reset so the same dataset can be picked again after coming back.
            ItemCollectionView.SelectedItem = null;
            // Loads only while the list is empty, so returning from a detail page keeps the list
            // already loaded.
            if (viewModel.Items.Count == 0)
            {
                viewModel.LoadItemsCommand.Execute(null);
            }
        }
        void ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var dataset = (Dataset)e.SelectedItem;

            GoToDetailCommand.Execute(dataset);
        }
    }
}
