/*
 * Modal page where the user fills in a new dataset through bindings to the page itself. Save posts
 * it to "datasets" through the registered REST service and closes the page, and Cancel closes it
 * without posting.
 */
using System;

using Garvorio.Models;
using Xamarin.Forms;
using Garvorio.Services;
using Xamarin.Essentials;

namespace Garvorio.Views
{
    public partial class NewDatasetPage : BaseContentPage
    {
        public Dataset NewDataset { get; set; }

        public NewDatasetPage()
        {
            InitializeComponent();

            NewDataset = new Dataset();
            // Binding to the page lets XAML reach NewDataset's properties.
            BindingContext = this;
        }



        async void Save_Clicked(object sender, EventArgs e)
        {
            // A null or empty name shows the error label and keeps the page open.
            if (string.IsNullOrEmpty(NewDataset.Name))
            {

                ErrorLabel.IsVisible = true;
                ErrorLabel.Text = "Your dataset will need a name...";
                return;
            }

            // The page closes only after this post completes.
            await DependencyService.Get<IRestService>().Post<Dataset>("datasets", NewDataset);

            await Navigation.PopModalAsync();
        }

        async void Cancel_Clicked(object sender, EventArgs e)
        {


            await Navigation.PopModalAsync();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

        }

    }
}
