using Garvorio.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Garvorio.Views {
    /// <summary>
    ///     This is used to show a Dataset Item and its annotation details.
    /// </summary>
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class DatasetItemDetailPage : BaseContentPage {
        /// <summary>
        /// Holds the same instance as BindingContext.
        /// </summary>
        private DatasetItemDetailViewModel viewModel;

        public DatasetItemDetailPage (DatasetItemDetailViewModel viewModel) {
            InitializeComponent ();

            // BindingContext is the view model, so the XAML bindings (Items, SelectedItem,
            // Annotations) resolve against it.
            BindingContext = this.viewModel = viewModel;
        }
    }
}
