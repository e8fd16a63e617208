/*
 * Sets up the login screen: it builds the XAML layout, binds it to a new login view model, and
 * opens registration as a modal page from the register button.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Garvorio.ViewModels;
using Garvorio.Services;


namespace Garvorio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        readonly LoginViewModel viewModel;

        public LoginPage()
        {
            InitializeComponent();

            // The view model is both stored in the field and set as the page's binding source.
            BindingContext = viewModel = new LoginViewModel();

            RegisterButton.Clicked += async (sender, e) => await Navigation.PushModalAsync(new RegistrationPage());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        public void UsernameEnterPressed(object sender, EventArgs e)
        {
            // Moves input focus to the password field.
            PasswordEntry.Focus();
        }
    }
}
