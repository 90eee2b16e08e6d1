/*
 * Runs a standalone login or logout window. Run checks the arguments and shows a top-most dialog;
 * once it is on screen, StartBrowser initializes CEF and loads the start URL. In login mode, the
 * first address beginning with the redirect URI is turned by GetQueryValue into a code or error
 * line, which closes the dialog. Run then prints that line and returns an exit code. Logout sets
 * no result unless something fails, so its window closes only when the user closes it.
 */
using DalneNix.AutoCAD.PanoramaViewer.Utils;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CefSharp.WinForms;
using CefSharp;

namespace DalneNix.AutoCAD.PanoramaViewer.Utils
{
    public static class LoginMode
    {
        static Form _form;
        static Label _loadingLabel;
        static string _redirectUri;
        static string _result;

        public static int Run(string[] args)
        {
            // Usage:
            //   PanoramaViewer --login  <startUrl> <redirectUri>
            //   PanoramaViewer --logout <signOutUrl>
            var loggingIn = args[0] == "--login";
            if ((loggingIn && args.Length < 3) || args.Length < 2)
            {
                Logger.LogAction(Logger.LogLev.LogError, "LoginMode: not enough arguments");
                return 2;
            }

            string startUrl = args[1];
            _redirectUri = loggingIn ? args[2] : null;

            try
            {
                // Disposing the form also disposes the browser added to it, before the finally
                // block shuts CEF down.
                using (_form = new Form())
                {
                    _form.Text = loggingIn ? "Cyclomedia login" : "Cyclomedia logout";
                    _form.ClientSize = new Size(520, 720);
                    _form.StartPosition = FormStartPosition.CenterScreen;
                    _form.TopMost = true;
                    _form.BackColor = Color.White;

                    _loadingLabel = new Label
                    {
                        Text = loggingIn ? "Loading Cyclomedia login…" : "Logging out…",
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new Font("Segoe UI", 11F),
                        ForeColor = Color.DimGray
                    };
                    _form.Controls.Add(_loadingLabel);

                    // The browser is deferred until the dialog is shown and queued behind that, so
                    // the loading label is painted before CEF starts; ShowDialog blocks until
                    // something calls Close.
                    _form.Shown += (s, e) => _form.BeginInvoke(new Action(() => StartBrowser(startUrl)));
                    _form.ShowDialog();
                }

                if (_result != null)
                    WriteResult(_result);

                // Exit code 1 comes only from error lines; a window closed without a result gives
                // 0 and prints nothing.
                return (_result != null && _result.StartsWith("error=")) ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "LoginMode: " + ex);
                WriteResult("error=" + Uri.EscapeDataString(ex.Message));
                return 1;
            }
            finally
            {
                ShutdownCef();
            }
        }

        /// <summary>
        /// Kept out of line so the CefSharp types it uses are resolved when it first runs, not when
        /// Run is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartBrowser(string startUrl)
        {
            try
            {
                if (!CefSetup.EnsureInitialized())
                {
                    Logger.LogAction(Logger.LogLev.LogError, "LoginMode: Cef.Initialize failed (cache folder in use?)");
                    _result = "error=viewer_running";
                    _form.Close();
                    return;
                }

                var browser = new ChromiumWebBrowser(startUrl) { Dock = DockStyle.Fill };

                browser.FrameLoadEnd += (s, e) =>
                {
                    // FrameLoadEnd is raised off the form's thread and also for subframes, so only
                    // the main frame hides the label, through BeginInvoke.
                    if (e.Frame.IsMain)
                        _form.BeginInvoke(new Action(() => _loadingLabel.Visible = false));
                };

                if (_redirectUri != null)
                {
                    browser.AddressChanged += (s, e) =>
                    {
                        // Only the first matching redirect is used; once _result is set, later
                        // address changes are ignored.
                        if (_result != null || e.Address == null)
                            return;
                        if (!e.Address.StartsWith(_redirectUri, StringComparison.OrdinalIgnoreCase))
                            return;

                        string code = GetQueryValue(e.Address, "code");
                        string error = GetQueryValue(e.Address, "error");
                        string desc = GetQueryValue(e.Address, "error_description");
                        string state = GetQueryValue(e.Address, "state");

                        // For example, ?code=abc&state=xyz gives "code=abc&state=xyz"; with
                        // neither code nor error the result is "error=no_code&error_description=".
                        if (!string.IsNullOrEmpty(code))
                            _result = "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state ?? "");
                        else
                            _result = "error=" + Uri.EscapeDataString(error ?? "no_code") + "&error_description=" + Uri.EscapeDataString(desc ?? "");

                        _form.BeginInvoke(new Action(_form.Close));
                    };
                }

                _form.Controls.Add(browser);
                // The browser was added after the label, so this keeps the label on top until the
                // main frame loads.
                _loadingLabel.BringToFront();
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "LoginMode.StartBrowser: " + ex);
                _result = "error=" + Uri.EscapeDataString(ex.Message);
                _form.Close();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShutdownCef()
        {
            try
            {
                if (Cef.IsInitialized)
                    Cef.Shutdown();
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "LoginMode.ShutdownCef: " + ex.Message);
            }
        }

        static void WriteResult(string line)
        {
            // Flushed at once so the line is out before CEF shutdown and process exit.
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }

        static string GetQueryValue(string url, string name)
        {
            // Reads only the query between '?' and any '#'. For example, "cb?code=a+b%21&x#f" with
            // "code" gives "a b!", with "x" gives "", and an absent key gives null.
            int qs = url.IndexOf('?');
            if (qs < 0)
                return null;

            string q = url.Substring(qs + 1);
            int hash = q.IndexOf('#');
            if (hash >= 0)
                q = q.Substring(0, hash);

            foreach (var pair in q.Split('&'))
            {
                int eq = pair.IndexOf('=');
                string k = eq < 0 ? pair : pair.Substring(0, eq);
                if (k == name)
                    return eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }
    }
}
