/*
 * Code-behind for the registration form: it loads the XAML layout, binds the page to a new
 * RegistrationViewModel, and moves focus from username to password to email as Enter is pressed in
 * each entry.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Garvorio.ViewModels;

namespace Garvorio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationPage : ContentPage
    {
        readonly RegistrationViewModel viewModel;

        public RegistrationPage()
        {
            InitializeComponent();

            BindingContext = viewModel = new RegistrationViewModel();
        }

        public void UsernameEnterPressed(object sender, EventArgs e)
        {
            // Enter moves focus to the next entry instead of submitting.
            PasswordEntry.Focus();
        }

        public void PasswordEnterPressed(object sender, EventArgs e)
        {
            EmailEntry.Focus();
        }
    }
}
