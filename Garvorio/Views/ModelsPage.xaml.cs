/*
 * Lists models of one menu type and opens a detail page for the model the user selects. The
 * constructor binds a view model built for that type. Selection goes through GoToDetailCommand,
 * which pushes the detail page. On the first appearance only, local models load, a migration runs
 * if the "models_migrated" preference is not set, and a full load starts when the list is empty or
 * the view model flags a refresh.
 */
using Garvorio.Models;
using Garvorio.ViewModels;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace Garvorio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(true)]
    public partial class ModelsPage : BaseContentPage
    {
        ModelsViewModel viewModel;

        public Command<Model> GoToDetailCommand { get; set; }
        /// <summary>
        /// Set in the constructor and cleared on the first OnAppearing, so returning to the page
        /// does not reload.
        /// </summary>
        private bool first;

        public ModelsPage() : this(MenuItemType.Models)
        {
        }

        public ModelsPage(MenuItemType modelType = MenuItemType.PublicModels)
        {
            first = true;
            InitializeComponent();
            BindingContext = viewModel = new ModelsViewModel(modelType);
            Title = viewModel.Title;

            GoToDetailCommand = new Command<Model>(   async (model) => await OnItemSelected(model));
        }
        async System.Threading.Tasks.Task OnItemSelected(Model model)
        {
            await Navigation.PushAsync(new ModelDetailPage(new ModelDetailViewModel(model)));
        }


        private void ItemCollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips empty selections, such as the one raised when OnAppearing clears SelectedItem.
            if (e.CurrentSelection.Count> 0)
            {
                var model = (Model)e.CurrentSelection[0];
                GoToDetailCommand.Execute(model);

            }
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Clearing the selection lets the same model be picked again after navigating back.
            ItemCollectionView.SelectedItem = null;

            if (first)
            {
                first = false;
                var migrated = Preferences.Get("models_migrated", false);
                await viewModel.LoadLocalModels();
                if (!migrated)
                    await Utils.Utils.MigrateModels();
                if (viewModel.Items.Count == 0 || viewModel.DataRefreshNeeded)
                {

                    viewModel.LoadItemsCommand.Execute(null);
                }
            }
        }
    }
}
