/*
 * Builds the signed-in root as five tabs, each a NavigationPage with its own icon: public, own and
 * shared model lists from the single ModelsPage type told apart by MenuItemType, then datasets and
 * about. The order of the Children.Add calls, not the order of creation, sets the tab order.
 */
using Garvorio.Models;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Garvorio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GarvoRioTabs : TabbedPage
    {
        public GarvoRioTabs ()
        {
            InitializeComponent();
            var models = new NavigationPage(new ModelsPage(MenuItemType.Models))
            {
                IconImageSource = ImageSource.FromFile("tab_feed.png")
            };

            var shared = new NavigationPage(new ModelsPage(MenuItemType.SharedModels))
            {
                IconImageSource = ImageSource.FromFile("share.png")
            };

            var all = new NavigationPage(new ModelsPage(MenuItemType.PublicModels))
            {
                IconImageSource = ImageSource.FromFile("my_models.png")
            };

            var about = new NavigationPage(new AboutPage())
            {
                IconImageSource = ImageSource.FromFile("tab_about.png")
            };

            var datasets = new NavigationPage(new DatasetsPage())
            {
                IconImageSource = ImageSource.FromFile("tab_datasets.png")
            };

            // Text titles are set only off Android; on Android the tabs get no title here and the
            // bar is given a light gray background instead.
            if (Device.RuntimePlatform == "Android")
            {
                BarBackgroundColor = Color.LightGray;
            }
            else
            {
                models.Title = "My Models";
                shared.Title = "Shared";
                all.Title = "Public";
                datasets.Title = "Datasets";
                about.Title = "About";
            }

            // Public is added first, so it is the tab selected when the page opens.
            Children.Add(all);
            Children.Add(models);
            Children.Add(shared);
            Children.Add(datasets);
            Children.Add(about);
        }
    }
}
