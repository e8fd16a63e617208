/*
 * Collects the registration fields, sends them through the injected rest service, and then either
 * shows an error or passes the reply to SignIn. RegisterCommand runs Register, which clears
 * ErrorText and keeps ActivityIndicatorVisible on while the request is pending.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Garvorio.Services;
using Garvorio.Models;
using Garvorio.Views;

namespace Garvorio.ViewModels
{
    public class RegistrationViewModel : BaseViewModel
    {
        /// <summary>
        /// The rest service is resolved from DependencyService once, when the view model is
        /// constructed.
        /// </summary>
        private readonly IRestService _restService = DependencyService.Get<IRestService>();
        public ICommand RegisterCommand { get; }

        string _username = string.Empty;
        public string Username
        {
            get { return _username; }
            // Username and email are stored in lower case. A null value throws.
            set { SetProperty(ref _username, value.ToLower()); }
        }

        string _password = string.Empty;
        /// <summary>
        /// Password is kept exactly as typed, unlike Username and Email.
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { SetProperty(ref _password, value); }
        }

        string _email = string.Empty;
        public string Email
        {
            get { return _email; }
            set { SetProperty(ref _email, value.ToLower()); }
        }

        string _errorText = string.Empty;
        public string ErrorText
        {
            get { return _errorText; }
            set { SetProperty(ref _errorText, value); }
        }

        bool _activityIndicatorVisible = false;
        public bool ActivityIndicatorVisible
        {
            get { return _activityIndicatorVisible; }
            set { SetProperty(ref _activityIndicatorVisible, value); }
        }

        public RegistrationViewModel()
        {
            // The async lambda is not awaited by the command, so executing it returns before
            // registration finishes.
            RegisterCommand = new Command(async () => await Register());
        }

        public async Task Register()
        {
            ActivityIndicatorVisible = true;
            // Clearing the error first hides an earlier failure message while the new request
            // runs.
            ErrorText = string.Empty;

            // A null reply is the only failure signal checked here.
            LoginReply loginReply = await _restService.Register(Username, Password, Email);

            if (loginReply == null)
            {
                ErrorText = "Registration failed.\nPlease try again.";
            }
            else
            {
                SignIn(loginReply);
            }

            // The indicator is turned off on both the failure and the sign-in paths.
            ActivityIndicatorVisible = false;
        }
    }
}
