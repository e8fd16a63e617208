/*
 * Resource dictionary whose entries are loaded from its paired, precompiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Garvorio.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Global : ResourceDictionary
    {
        public Global()
        {
            // Fills the dictionary from the XAML; without this call it stays empty.
            InitializeComponent();
        }
    }
}
