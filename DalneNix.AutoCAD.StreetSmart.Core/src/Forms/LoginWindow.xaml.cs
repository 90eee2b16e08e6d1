using System;
using System.Windows;
using DalneNix.AutoCAD.StreetSmart.Utils;

namespace DalneNix.AutoCAD.StreetSmart.Core.Forms
{
    /// <summary>
    /// Runs a sign-in or sign-out in the viewer program while it is shown as a dialog. A sign-in
    /// URL carries the expected state; any other URL is a sign-out.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly string url;
        private readonly string redirectUri;
        private readonly string expectedState;

        public LoginWindow(string url, string redirectUri, string expectedState)
        {
            InitializeComponent();
            this.url = url;
            this.redirectUri = redirectUri;
            this.expectedState = expectedState;
        }

        /// <summary>
        /// The code of a successful sign-in; null otherwise.
        /// </summary>
        public string AuthorizationCode { get; private set; }

        private bool IsSignIn => !string.IsNullOrEmpty(expectedState) && url.Contains("state=" + Uri.EscapeDataString(expectedState));

        /// <summary>
        /// DialogResult is true only when a code came back with the expected state.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            bool signedIn = false;
            try
            {
                if (IsSignIn)
                {
                    var result = await ViewerLogin.LoginAsync(url, redirectUri);
                    if (result.Error != null)
                    {
                        MessageBox.Show(string.IsNullOrEmpty(result.ErrorDescription) ? result.Error : result.ErrorDescription, "Sign in", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else if (result.Code != null && result.State == expectedState)
                    {
                        AuthorizationCode = result.Code;
                        signedIn = true;
                    }
                }
                else
                {
                    await ViewerLogin.LogoutAsync(url);
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "LoginWindow: " + ex.Message);
                MessageBox.Show(ex.Message, "Sign in", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            DialogResult = signedIn;
        }
    }
}
