using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms.Integration;

namespace DalneNix.AutoCAD.PanoramaViewer.Utils
{
    /// <summary>
    /// Shows the viewer page in a WPF window and passes JSON objects, one a line, between the page
    /// and the plug-in: lines read from standard input go to the page, messages the page posts go
    /// to standard output.
    /// </summary>
    public static class ViewerMode
    {
        /// <summary>
        /// Non-ASCII characters are escaped, so the output reads the same in any encoding.
        /// </summary>
        static readonly JsonSerializerSettings OutputSettings = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };

        /// <summary>
        /// Returns 0 when the window closes or standard input ends, 1 when the browser cannot
        /// start, and 2 when the handle or the init line is missing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Run(string[] args)
        {
            // Usage: PanoramaViewer --viewer <addinHandle>, the handle in decimal.
            if (args.Length < 2 || !long.TryParse(args[1], out long handle))
            {
                Logger.LogAction(Logger.LogLev.LogError, "ViewerMode: no AutoCAD window handle");
                return 2;
            }

            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var output = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            JObject init = Parse(input.ReadLine());
            if (init == null || init["type"]?.ToString() != "init")
            {
                Logger.LogAction(Logger.LogLev.LogError, "ViewerMode: the first line is not the init message");
                return 2;
            }

            ChromiumWebBrowser browser = null;
            try
            {
                if (!CefSetup.EnsureInitialized())
                {
                    Logger.LogAction(Logger.LogLev.LogError, "ViewerMode: Cef.Initialize failed (cache folder in use?)");
                    return 1;
                }

                var app = new Application();
                AutoCadWatcher.Watch(new IntPtr(handle));

                string page = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewer.html")).AbsoluteUri;
                browser = new ChromiumWebBrowser(page);
                int reading = 0;

                // The page posts each message as one JSON string.
                browser.JavascriptMessageReceived += (s, e) =>
                {
                    JObject message = Parse(Convert.ToString(e.Message));
                    if (message != null)
                        output.WriteLine(JsonConvert.SerializeObject(message, OutputSettings));
                };

                browser.FrameLoadEnd += (s, e) =>
                {
                    // Subframes also raise FrameLoadEnd; the page is ready when the main frame is.
                    if (!e.Frame.IsMain)
                        return;
                    browser.ExecuteScriptAsync(Script(init));
                    // Later lines wait in the pipe until the page has its init.
                    if (Interlocked.Exchange(ref reading, 1) == 0)
                        new Thread(() => ReadInput(input, browser, app)) { IsBackground = true }.Start();
                };

                var window = new Window
                {
                    Title = "Panorama viewer",
                    Width = 1024,
                    Height = 768,
                    Content = new WindowsFormsHost { Child = browser }
                };
                app.Run(window);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ViewerMode: " + ex);
                return 1;
            }
            finally
            {
                // Runs on the thread that initialized Cef, after the window has closed.
                browser?.Dispose();
                if (Cef.IsInitialized)
                    Cef.Shutdown();
            }
        }

        /// <summary>
        /// Hands every line of standard input to the page, then closes the viewer when the input
        /// ends. Runs on its own thread.
        /// </summary>
        static void ReadInput(TextReader input, ChromiumWebBrowser browser, Application app)
        {
            try
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    JObject message = Parse(line);
                    if (message != null)
                        app.Dispatcher.BeginInvoke(new Action(() => browser.ExecuteScriptAsync(Script(message))));
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ViewerMode.ReadInput: " + ex.Message);
            }

            Logger.LogAction(Logger.LogLev.LogInformation, "ViewerMode: standard input ended, closing viewer");
            app.Dispatcher.BeginInvoke(new Action(app.Shutdown));
        }

        /// <summary>
        /// The page's receive function takes each message as a JavaScript object.
        /// </summary>
        static string Script(JObject message)
        {
            return "receive(" + message.ToString(Formatting.None) + ");";
        }

        /// <summary>
        /// Returns null, and logs, when the text is not one JSON object.
        /// </summary>
        static JObject Parse(string text)
        {
            if (text == null)
                return null;
            try
            {
                return JObject.Parse(text);
            }
            catch (JsonException ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ViewerMode: not a JSON object: " + ex.Message);
                return null;
            }
        }
    }
}
