/*
 * The resource dictionary compiled from this XAML, which SetTheme applies when the system requests
 * the dark theme.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Garvorio.Styles
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class DarkTheme : ResourceDictionary
  {
    public DarkTheme()
    {
      InitializeComponent();
    }
  }
}
