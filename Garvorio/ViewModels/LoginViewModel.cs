/*
 * Holds the login form state. Each edit to the username or password re-raises LoginButtonEnabled.
 * LogIn sends the credentials through the resolved IRestService and shows an activity indicator
 * while it waits. A reply is handed to SignIn, and a null reply sets an error message instead.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Garvorio.Services;
using Garvorio.Models;

namespace Garvorio.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// The service is resolved once, when the view model is constructed.
        /// </summary>
        private readonly IRestService _restService = DependencyService.Get<IRestService>();
        public ICommand LogInCommand { get; }

        // The same baseline as the About page.
        public string Baseline => "Create, use, share AI";

        string _username = string.Empty;
        public string Username
        {
            get { return _username; }
            // The username is stored in lower case, as at registration. A null value throws.
            set
            {
                SetProperty(ref _username, value.ToLower());
                OnPropertyChanged(nameof(LoginButtonEnabled));
            }
        }

        string _password = string.Empty;
        public string Password
        {
            get { return _password; }
            set
            {
                SetProperty(ref _password, value);
                OnPropertyChanged(nameof(LoginButtonEnabled));
            }
        }

        /// <summary>
        /// This is computed on each read and depends on both fields, so both setters raise its
        /// change.
        /// </summary>
        public bool LoginButtonEnabled => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);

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

        public LoginViewModel()
        {
            // The command wraps LogIn, so a bound button and direct calls run the same flow.
            LogInCommand = new Command(async () => await LogIn());
        }

        public async Task LogIn()
        {
            ActivityIndicatorVisible = true;
            // Any earlier error is cleared before the request, so it does not show during the new
            // attempt.
            ErrorText = string.Empty;

            // A null reply is the only failure signal checked here.
            LoginReply loginReply = await _restService.Login(Username, Password);

            if (loginReply == null)
            {
                ErrorText = "Login failed.\nPlease check your username and password.";
            }
            else
            {
                SignIn(loginReply);
            }

            ActivityIndicatorVisible = false;
        }
    }
}
