/*
 * Settings dialog that edits user preferences held in a SettingsViewModel and offers two ways to
 * authenticate against a remote imaging service: a username and password checked with HTTP Basic
 * auth, or a browser-style OAuth authorization-code login protected with PKCE. StartLogin creates
 * a random verifier and state, starts a local HttpListener on the redirect address and opens a
 * modal LoginWindow on the authorize URL. The returned code, from either the dialog or the
 * listener callback, goes to GetAccessToken, which posts it with the verifier to the token
 * endpoint. SaveAccessToken then persists the token through the view model's user settings. Logout
 * clears that token and shows the sign-out page.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using System.Net;
using System.Threading.Tasks;
using DalneNix.AutoCAD.StreetSmart.ViewModels;
using System.Security.Cryptography;
using DalneNix.AutoCAD.StreetSmart.Utils;
using NetTopologySuite.Geometries;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Point = NetTopologySuite.Geometries.Point;
using System.Windows.Controls;

namespace DalneNix.AutoCAD.StreetSmart.Forms
{
    /// <summary>
    /// Interaction logic for SettingsStreetSmartWindow.xaml
    /// </summary>
    public partial class SettingsStreetSmartWindow : Window
    {
        /// <summary>
        /// Set from the DataContext in OnDataContextChanged; the toggle, password and token
        /// handlers all read or write through it.
        /// </summary>
        private SettingsViewModel _viewModel;
        /// <summary>
        /// The one-shot listener that catches the redirect after login; it is replaced on each
        /// StartLogin and closed when the window closes.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// PKCE secret created per login in StartLogin; GetAccessToken must send this same value,
        /// so a second StartLogin before the exchange makes the earlier code unusable.
        /// </summary>
        private string codeVerifier;
        /// <summary>
        /// Random value sent with the authorize request; ListenerCallback accepts a code only if
        /// the returned state matches it exactly.
        /// </summary>
        private string state;
        /// <summary>
        /// Must equal the redirect_uri in both the authorize request and the token request, and it
        /// also forms the HttpListener prefix.
        /// </summary>
        private string redirectUri = "http://localhost:5050/login.html";
        private string logoutRedirectUri = "https://identity.cyclomedia.com/Account/Logout";
        private string cyclomediaAuthUrl = "https://identity.cyclomedia.com/connect/authorize";
        private string cyclomediaTokenUrl = "https://identity.cyclomedia.com/connect/token";
        private string clientId = "YOUR_CLIENT_ID"; // Replace with your client_id

        public SettingsStreetSmartWindow()
        {
            // Initializing WPF controls.
            InitializeComponent();
            // The window starts as its own DataContext, and because the handler is attached after
            // this assignment, OnDataContextChanged only runs when a caller later replaces the
            // DataContext.
            this.DataContext = this;
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(OnDataContextChanged);
        }

        /// <summary>
        /// Delegate type.
        /// </summary>
        /// <param name="sender">Indicate object who invoke this event.</param>
        /// <param name="e">Type of event.</param>
        public delegate void WindowClosed(object sender, EventArgs e);

        /// <summary>
        /// Triggered when widget is closed.
        /// </summary>
        public event WindowClosed OnWindow_Closed;
        /// <summary>
        /// Indicates that the widget is closed.
        /// </summary>
        /// <param name="sender">object sender.</param>
        /// <param name="e">EventArgs e.</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Frees the local redirect port if a login was started and the listener is still open.
            listener?.Close();
            if (OnWindow_Closed != null)
                OnWindow_Closed(sender, e);
        }

        /// <summary>
        /// Triggered when toggle button is updated.
        /// </summary>
        /// <param name="sender">object sender.</param>
        /// <param name="e">EventArgs e.</param>
        private void OnTargetUpdated(object sender, RoutedEventArgs e)
        {
            // IsChecked.Value throws if a toggle is in the indeterminate (null) state, so these
            // buttons are expected to be two-state.
            _viewModel.ScaleIsChecked = tbScale.IsChecked.Value;
            _viewModel.OverlayIsChecked = tbOverlay.IsChecked.Value;
            _viewModel.Is3DChecked = tbDimension3D.IsChecked.Value;
        }

        /// <summary>
        /// Triggered when window is opened.
        /// </summary>
        /// <param name="sender">object sender.</param>
        /// <param name="e">EventArgs e.</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The 'as' cast yields null when the new DataContext is not a SettingsViewModel; the
            // password restore below is skipped in that case.
            _viewModel = e.NewValue as SettingsViewModel;
            // Restore the stored password
            if (_viewModel != null && !string.IsNullOrEmpty(_viewModel.userSettings.password))
            {
                passwordBox.Password = _viewModel.userSettings.password;
            }
            tbScaleR.IsChecked = _viewModel.ScaleIsChecked;
            tbOverlayR.IsChecked =  _viewModel.OverlayIsChecked;
            tbDimension3D.IsChecked = _viewModel.Is3DChecked;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            if (_viewModel != null)
            {
                 // Keeps the settings password in step with every keystroke, since a PasswordBox
                 // password cannot be data-bound.
                 _viewModel.userSettings.password = passwordBox.Password;
            }
        }

        private async void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // A null IsChecked is not equal to false, so credential checks run only when the box
            // is explicitly unchecked; with the client-id option the save goes ahead without them.
            if (this.useClientIdBox.IsChecked == false)
            {
                if (string.IsNullOrEmpty(userNameBox.Text) || string.IsNullOrEmpty(passwordBox.Password))
                {
                    MessageBox.Show("Username or password cannot be empty. Please enter a valid username or password.",
                                    "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                else if (! await ValidateCredentials(userNameBox.Text, passwordBox.Password))
                {
                    MessageBox.Show("Invalid username or password. Please check your credentials.", "Authentication Failed",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    return; // Stop saving
                }
            }

            var confirmationResult = MessageBox.Show("Are you sure you want to save the changes?", "Confirmation",
                                            MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (confirmationResult == MessageBoxResult.Yes)
            {
                // Re-reads DataContext rather than _viewModel; the save and success message run
                // only when it really is a SettingsViewModel.
                SettingsViewModel viewModel = this.DataContext as SettingsViewModel;
                if (viewModel != null)
                {
                    // Execute the save command.
                    viewModel.ButtonCommandSaveUserSettings?.Execute(null);
                    MessageBox.Show("Settings saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Returns true only when the user-info endpoint answers exactly 200 OK; any other status,
        /// empty input or thrown exception yields false.
        /// </summary>
        private async Task<bool> ValidateCredentials(string username, string password)
        {
            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
                return false;

            string apiUrl = "https://atlasapi.cyclomedia.com/api/configuration/userinfo/";

            // Builds the Basic credential, for example user "a" and password "b" become the Base64
            // of "a:b", which is "YTpi".
            string authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));

            // A fresh client per call, disposed when the check ends, so no headers carry over
            // between attempts.
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authInfo);

                try
                {
                    HttpResponseMessage response = await client.GetAsync(apiUrl);

                    return response.StatusCode == HttpStatusCode.OK;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error validating credentials: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
        }

        private async void LoginWithCyclomedia_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // StartLogin is synchronous, so any exception it throws before or during the modal
                // login dialog is caught here.
                StartLogin();
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred during login: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
                MessageBox.Show("An error occurred during login: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void StartLogin()
        {
            // Verifier and state are made fresh for each attempt, so a code from an earlier
            // attempt will not match.
            codeVerifier = GenerateCodeVerifier();
            state = GenerateCodeVerifier();
            // S256 method: the server gets only the hash of the verifier, and the raw verifier is
            // revealed later in the token request.
            string codeChallenge = GenerateCodeChallenge(codeVerifier);

            if (string.IsNullOrEmpty(clientId))
            {
                MessageBox.Show("Client ID cannot be empty. Please enter a valid Client ID.", 
                                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string loginUrl = $"{cyclomediaAuthUrl}" +
                      $"?client_id={clientId}" +
                      $"&redirect_uri={redirectUri}" +
                      $"&response_type=code" +
                      $"&scope=openid email roles profile accounts" +
                      $"&code_challenge={codeChallenge}" +
                      $"&code_challenge_method=S256" +
                      $"&state={state}";

            // The listener must be running before the dialog opens so it can catch the redirect
            // carrying the code.
            StartListener();

            var loginWindow = new LoginWindow(loginUrl, redirectUri);
            if (loginWindow.ShowDialog() == true)
            {
                string authorizationCode = loginWindow.AuthorizationCode;
                if (!string.IsNullOrEmpty(authorizationCode))
                {
                    // GetAccessToken is async void, so this call does not wait for the token
                    // exchange; its errors surface in its own message boxes.
                    GetAccessToken(authorizationCode);
                    loginWindow.Close();
                }
                else
                {
                    MessageBox.Show("Failed to retrieve authorization code.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void StartListener()
        {
            // Stops a listener left from an earlier attempt so the prefix can be registered again.
            if (listener != null && listener.IsListening)
            {
                listener.Stop();
                listener.Close();
            }

            listener = new HttpListener();
            listener.Prefixes.Add($"{redirectUri}/");
            listener.Start();
            // Waits for a single request; ListenerCallback stops and closes the listener after it,
            // so each login gets one redirect.
            listener.BeginGetContext(new AsyncCallback(ListenerCallback), listener);
        }

        private void ListenerCallback(IAsyncResult ar)
        {
            // Runs on a thread-pool thread, which is why UI work below goes through
            // Dispatcher.Invoke.
            var listener = (HttpListener)ar.AsyncState;
            if (!listener.IsListening) return;

            try
            {
                var context = listener.EndGetContext(ar);
                var request = context.Request;
                var queryString = request.Url.Query;
                var parsedQueryString = System.Web.HttpUtility.ParseQueryString(queryString);

                string authorizationCode = parsedQueryString["code"];
                string returnedState = parsedQueryString["state"];
                // Requires a code, a state set by StartLogin, and an exact ordinal match of the
                // returned state before the code is exchanged.
                if (!string.IsNullOrEmpty(authorizationCode) && !string.IsNullOrEmpty(state) &&
                    string.Equals(returnedState, state, StringComparison.Ordinal))
                {
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Authorization code received successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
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

                // The browser gets the same HTML reply whether or not the code was accepted.
                var response = context.Response;
                string responseString = "<html><body>Login successful. You can close this tab.</body></html>";
                byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Listener error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Stopping here makes the listener one-shot and releases the port.
                if (listener.IsListening)
                {
                    listener.Stop();
                    listener.Close();
                }
            }
        }
        /// <summary>
        /// Sends the form-encoded code, verifier and redirect URI to the token endpoint; on success
        /// it stores access_token, and on failure it shows the server's response body.
        /// </summary>
        private async void GetAccessToken(string authorizationCode)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                MessageBox.Show("Client ID cannot be empty. Please enter a valid Client ID.",
                                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            using var httpClient = new HttpClient();
            var formData = new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "redirect_uri", redirectUri },
                { "code", authorizationCode },
                { "grant_type", "authorization_code" },
                { "code_verifier", codeVerifier }
            };

            var content = new FormUrlEncodedContent(formData);

            try
            {
                using var response = await httpClient.PostAsync(cyclomediaTokenUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var tokenData = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseContent);

                    // Indexing returns null if the response has no access_token, so ToString would
                    // throw and the catch below reports it.
                    string accessToken = tokenData["access_token"].ToString();

                    SaveAccessToken(accessToken);
                    Logger.LogAction(Logger.LogLev.LogInformation, "Login successful! Access token retrieved and saved.");
                }
                else
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    MessageBox.Show("Failed to exchange authorization code for token. Error: " + responseContent, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while exchanging authorization code for token: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveAccessToken(string accessToken)
        {
            _viewModel.userSettings.CyclomediaAccessToken = accessToken;
            // Saving a token also switches the settings to client-id mode, which is what lets
            // ButtonOk_Click skip the password check later.
            _viewModel.userSettings.UseClientId = true;
            _viewModel.userSettings.SaveSettings();
            Logger.LogAction(Logger.LogLev.LogInformation, "Access token saved successfully.");
        }
        private string GenerateCodeVerifier()
        {
            // 32 random bytes Base64-encode to 44 characters ending in one '=', so after trimming
            // the verifier is 43 URL-safe characters.
            byte[] bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // Swapping '+' for '-' and '/' for '_' and dropping padding gives base64url, so the
            // value can go into a query string unescaped.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private string GenerateCodeChallenge(string codeVerifier)
        {
            using (var sha256 = SHA256.Create())
            {
                // SHA-256 always yields 32 bytes, so the challenge is also 43 base64url
                // characters.
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
        public void Logout()
        {
            // Clear tokens from storage
            _viewModel.userSettings.CyclomediaAccessToken = "";
            _viewModel.userSettings.SaveSettings();
            // Opens the sign-out page in the same dialog the login uses, after the local token has
            // already been cleared and saved.
            var loginWindow = new LoginWindow(logoutRedirectUri, redirectUri);
            loginWindow.ShowDialog();
        }
    }
}
