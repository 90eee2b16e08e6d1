/*
 * Backs the settings window: it mirrors toggle and password controls into a SettingsViewModel,
 * checks a username and password against a user-info endpoint before saving, and runs an OAuth
 * authorization-code login with PKCE. StartLogin creates the code verifier and state and shows a
 * LoginWindow to collect the authorization code. It hands that code to GetAccessToken, which posts
 * it with the same verifier and redirect URI and stores the returned token through
 * SaveAccessToken. The view model arrives only through a later DataContext change, so every
 * handler that touches _viewModel depends on that change having happened. Logout clears the stored
 * token and shows the logout page.
 */
using DalneNix.AutoCAD.StreetSmart.Core.Forms;
using DalneNix.AutoCAD.StreetSmart.Utils;
using DalneNix.AutoCAD.StreetSmart.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace DalneNix.AutoCAD.StreetSmart.Forms
{
    /// <summary>
    /// Interaction logic for SettingsStreetSmartWindow.xaml
    /// </summary>
    public partial class SettingsStreetSmartWindow : Window
    {
        public delegate void WindowClosed(object sender, EventArgs e);
        /// <summary>
        /// Raised from Window_Closed with the window's own sender and arguments, so other code can
        /// react when the dialog closes.
        /// </summary>
        public event WindowClosed OnWindow_Closed;

        /// <summary>
        /// Set only in OnDataContextChanged; it stays null until something assigns a
        /// SettingsViewModel as DataContext.
        /// </summary>
        private SettingsViewModel _viewModel;

        /// <summary>
        /// The same value is sent in the authorize request and the token request, and the token
        /// endpoint expects the two to match.
        /// </summary>
        private string redirectUri = "https://streetsmart.cyclomedia.com/api/v24.14/login.html";
        private string loginUrl = "https://identity.cyclomedia.com/Account/Login";
        private string logoutRedirectUri = "https://identity.cyclomedia.com/Account/Logout";
        private string cyclomediaAuthUrl = "https://identity.cyclomedia.com/connect/authorize";
        private string cyclomediaTokenUrl = "https://identity.cyclomedia.com/connect/token";
        private HttpListener listener;
        /// <summary>
        /// Shared across calls: StartLogin writes the verifier and state, GetAccessToken reads the
        /// verifier, and Logout passes the state on.
        /// </summary>
        private string codeVerifier;
        private string expectedState;

        public SettingsStreetSmartWindow()
        {
            InitializeComponent();
            // Assigned before the handler below is attached, so this first change does not reach
            // OnDataContextChanged and _viewModel stays null here.
            DataContext = this;
            DataContextChanged += OnDataContextChanged;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The null check skips the call when no handler is subscribed, which would otherwise
            // throw.
            if (OnWindow_Closed != null)
            {
                OnWindow_Closed(sender, e);
            }
        }

        /// <summary>
        /// Copies the three toggle states into the view model; 3D is stored as the inverse of the
        /// 2D toggle, so a checked 2D toggle gives Is3DChecked false.
        /// </summary>
        private void OnTargetUpdated(object sender, RoutedEventArgs e)
        {
            _viewModel.ScaleIsChecked = tbScale.IsChecked.Value;
            _viewModel.OverlayIsChecked = tbOverlay.IsChecked.Value;
            _viewModel.Is3DChecked = tbDimension2D.IsChecked == false;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Access the ViewModel when DataContext is updated
            _viewModel = e.NewValue as SettingsViewModel;

            // Filling the box fires PasswordBox_PasswordChanged, which writes the same value back
            // into userSettings.
            if (_viewModel != null && !string.IsNullOrEmpty(_viewModel.userSettings.password))
            {
                passwordBox.Password = _viewModel.userSettings.password;
            }     

            // Each switch's change rewrites all three flags, so the stored ones are read first.
            bool scale = _viewModel.ScaleIsChecked, overlay = _viewModel.OverlayIsChecked, is3D = _viewModel.Is3DChecked;
            tbScale.IsChecked = scale;
            tbOverlay.IsChecked = overlay;
            // The toggle shows 2D, so the stored 3D flag is inverted; for example, is3D true
            // leaves the 2D toggle unchecked.
            tbDimension2D.IsChecked = !is3D;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Trigger biding of settings.UserSettings
            PasswordBox passwordBox = sender as PasswordBox;
            if (_viewModel != null)
            {
                // PasswordBox.Password cannot be data-bound, so each change is pushed into the
                // settings by hand.
                _viewModel.userSettings.password = passwordBox.Password;
            }
        }

        private async void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // Credentials are checked only when the box is explicitly unchecked; an indeterminate
            // (null) state compares unequal to false and skips validation like a checked box.
            if (useClientIdBox.IsChecked == false)
            {
                // Check if UserNameBox and PasswordBox are empty
                if (string.IsNullOrEmpty(userNameBox.Text) || string.IsNullOrEmpty(passwordBox.Password))
                {
                    MessageBox.Show("Username or password cannot be empty. Please enter a valid username or password.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Validate credentials asynchronously
                bool valid = await ValidateCredentials(userNameBox.Text, passwordBox.Password);
                if (!valid)
                {
                    MessageBox.Show("Invalid username or password. Please check your credentials.", "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Show confirmation dialog
            MessageBoxResult result = MessageBox.Show("Are you sure you want to save the changes?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Saving runs only when the DataContext really is a SettingsViewModel; otherwise
                // the dialog closes without action and no success message appears.
                if (DataContext is SettingsViewModel viewModel)
                {
                    // Save settings and perform additional actions
                    viewModel.ButtonCommandSaveUserSettings?.Execute(null);
                    MessageBox.Show("Settings saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private async Task<bool> ValidateCredentials(string username, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    return false;

                string validationUrl = "https://atlasapi.cyclomedia.com/api/configuration/userinfo/";
                // Basic authentication encodes "user:password" as UTF-8 and then Base64; for
                // example, "a:b" becomes "YTpi".
                string encodedCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));

                using var request = new HttpRequestMessage(HttpMethod.Get, validationUrl);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", encodedCredentials);

                var response = await HttpClientProvider.Shared.SendAsync(request);

                // Only 200 counts as valid; any other status, including other 2xx codes, yields
                // false.
                return response.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                // Network or request failures are reported here and treated as invalid credentials
                // rather than rethrown.
                MessageBox.Show($"Error validating credentials: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private async void LoginWithCyclomedia_Click(object sender, RoutedEventArgs e)
        {
            try
            {                
                // Any exception from StartLogin, such as Uri.EscapeDataString throwing on a null
                // ClientId, is caught below and shown.
                StartLogin();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred during login: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }       

        private async void LogoutWithCyclomedia_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logout();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred during login: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StartLogin()
        {
            // A fresh verifier and state are made on every login, replacing those of any earlier
            // attempt.
            codeVerifier = GenerateCodeVerifier();
            var codeChallenge = GenerateCodeChallenge(codeVerifier);
            // The state is plain Base64, so it may contain '+', '/' or '='; it is escaped before
            // going into the query string.
            expectedState = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

            string loginUrlExt = $"{cyclomediaAuthUrl}?client_id={Uri.EscapeDataString(_viewModel.userSettings.ClientId)}" +
                               $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                               "&response_type=code" +
                               $"&response_mode=query" +
                               $"&scope={Uri.EscapeDataString("openid email roles profile accounts")}" +
                               $"&code_challenge={Uri.EscapeDataString(codeChallenge)}" +
                               $"&code_challenge_method=S256" +
                               $"&state={Uri.EscapeDataString(expectedState)}";

            // LoginWindow receives the redirect URI and expected state so it can pick out the
            // returned authorization code.
            var loginWindow = new LoginWindow(loginUrlExt, redirectUri, expectedState);

            if (loginWindow.ShowDialog() == true)
            {
                var authorizationCode = loginWindow.AuthorizationCode;

                if (!string.IsNullOrEmpty(authorizationCode))
                {
                    // GetAccessToken is async void, so this returns before the token exchange
                    // finishes, and the window is closed while the request is still running.
                    GetAccessToken(authorizationCode);
                    loginWindow.Close();
                }
                else
                {
                    MessageBox.Show("Failed to retrieve authorization code.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void StartListener()
        {
            // A listener left over from an earlier call is stopped and closed before a new one is
            // bound to the prefix.
            if (listener != null && listener.IsListening)
            {
                listener.Stop();
                listener.Close();
            }

            listener = new HttpListener();
            // HttpListener requires every prefix to end with a slash.
            listener.Prefixes.Add(loginUrl + "/");  // Ensure the path is correct
            listener.Start();
            // Only one request is accepted; ListenerCallback handles it and then stops the
            // listener.
            listener.BeginGetContext(new AsyncCallback(ListenerCallback), listener);
        }

        private void ListenerCallback(IAsyncResult ar)
        {
            var listener = (HttpListener)ar.AsyncState;
            // The callback also runs when the listener has been stopped; in that case it returns
            // before EndGetContext.
            if (!listener.IsListening) return;  // Exit if the listener is no longer listening

            try
            {
                var context = listener.EndGetContext(ar);

                // Extract query string parameters
                var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
                string? authorizationCode = query["code"];

                if (!string.IsNullOrEmpty(authorizationCode))
                {
                    // The callback runs on a worker thread, so UI work and the token request go
                    // through the window's Dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Authorization code received successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);// Communicate code to indicate it is received if no errors are found.

                        // Handle successful login, then request the access token
                        GetAccessToken(authorizationCode);
                    });
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Failed to retrieve authorization code.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }

                // Send a response back to the user's browser
                var response = context.Response;
                string responseString = "<html><body>Login successful. You can close this tab.</body></html>";
                var buffer = Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                // Handle any unexpected exceptions here
                MessageBox.Show("Listener error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Ensure listener is properly stopped after obtaining the code or handling an error
                if (listener.IsListening)
                {
                    listener.Stop();
                    listener.Close();
                }
            }
        }

        private async void GetAccessToken(string authorizationCode)
        {
            // The form is built before the first await, so it keeps the codeVerifier value from
            // the moment of the call even if StartLogin runs again later.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", _viewModel.userSettings.ClientId),
                new KeyValuePair<string, string>("redirect_uri", redirectUri),
                new KeyValuePair<string, string>("code", authorizationCode),
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code_verifier", codeVerifier)
            });

            try
            {
                var response = await HttpClientProvider.Shared.PostAsync(cyclomediaTokenUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    var tokenResponse = await response.Content.ReadAsStringAsync();
                    var tokenData = JsonConvert.DeserializeObject<JObject>(tokenResponse);

                    // If the JSON has no access_token, the indexer returns null and ToString
                    // throws, which the catch below reports.
                    string accessToken = tokenData["access_token"].ToString();

                    SaveAccessToken(accessToken);

                    MessageBox.Show("Login successful!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                    Logger.LogAction(Logger.LogLev.LogInformation, "Login successful! Access token retrieved and saved.");
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    MessageBox.Show($"Failed to exchange authorization code for token. Error: {errorContent}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred while exchanging authorization code for token: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveAccessToken(string accessToken)
        {
            // Update UseClientId checkbox value in viewModel   
            _viewModel.userSettings.CyclomediaAccessToken = accessToken;
            // UseClientId is set on both the stored settings and the view model so the saved file
            // and the bound UI agree.
            _viewModel.userSettings.UseClientId = true;
            _viewModel.UseClientId = true;
            // Persists the token immediately, without waiting for the user to press OK.
            _viewModel.userSettings.SaveSettings();

            Logger.LogAction(Logger.LogLev.LogInformation, "Access token saved successfully.");
        }

        private string GenerateCodeVerifier()
        {
            // 32 random bytes give 44 Base64 characters with one '=' pad, so the base64url
            // verifier is 43 characters long.
            var randomBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }

            // Converts to base64url: strips the padding and swaps '+' for '-' and '/' for '_' so
            // the value is safe inside URLs.
            return Convert.ToBase64String(randomBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private string GenerateCodeChallenge(string codeVerifier)
        {
            using (var sha256 = SHA256.Create())
            {
                // The S256 challenge is the SHA-256 of the verifier's ASCII text; its 32 bytes
                // encode to 43 base64url characters.
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                return Convert.ToBase64String(bytes)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
            }
        }

        public void Logout()
        {
            // The token is cleared and saved before the logout page opens, so the local logout
            // holds even if that window fails.
            _viewModel.userSettings.CyclomediaAccessToken = "";
            _viewModel.userSettings.SaveSettings();

            // expectedState is whatever the last StartLogin produced in this window, or null if no
            // login has run yet.
            var loginWindow = new LoginWindow(logoutRedirectUri, redirectUri, expectedState);            

            loginWindow.ShowDialog();
        }
    }
}
