using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DalneNix.AutoCAD.StreetSmart.ViewModels;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// Sign-in flows driven through the panorama viewer executable, which reports the
    /// callback it received on its standard output.
    /// </summary>
    internal static class ViewerLogin
    {
        public sealed class Result
        {
            public string Code;
            public string State;
            public string Error;
            public string ErrorDescription;

            /// <summary>Neither an authorization code nor an error was returned.</summary>
            public bool Cancelled => Code == null && Error == null;
        }

        /// <summary>Starts an authorization and returns the callback the provider redirected to.</summary>
        public static async Task<Result> LoginAsync(string authorizeUrl, string redirectUri)
        {
            // A run that prints neither a code= nor an error= line yields a Result whose Cancelled
            // is true.
            return Parse(await RunAsync("--login", authorizeUrl, redirectUri));
        }

        /// <summary>Ends the current session through the viewer.</summary>
        public static async Task LogoutAsync(string logoutUrl)
        {
            await RunAsync("--logout", logoutUrl);
        }

        private static async Task<string> RunAsync(params string[] args)
        {
            // A viewer whose AutoCAD is gone may hold the callback listener
            // intended for a new sign-in.
            ViewerProcesses.KillOrphanedViewers();

            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(Path.GetFullPath(Path.Combine(StreetSmartViewModel.AssemblyFolder, "../")), @"PanoramaViewer", "DalneNix.AutoCAD.PanoramaViewer.exe"),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            // ArgumentList quotes each value separately, so URLs containing '&' or spaces reach
            // the viewer as single arguments.
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi);
            // Output is read to the end before waiting for exit, so a full stdout pipe cannot
            // block the viewer and deadlock the wait.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            Logger.LogAction(Logger.LogLev.LogInformation, $"ViewerLogin {args[0]}: exit code {process.ExitCode}");
            return output;
        }

        private static Result Parse(string output)
        {
            var result = new Result();
            // Null output is treated as empty, giving a cancelled Result.
            foreach (var raw in (output ?? "").Split('\n'))
            {
                var line = raw.Trim();
                // Only callback lines are parsed; other output from the viewer is ignored. If
                // several match, later values overwrite earlier ones.
                if (!line.StartsWith("code=") && !line.StartsWith("error="))
                    continue;
                foreach (var pair in line.Split('&'))
                {
                    var eq = pair.IndexOf('=');
                    if (eq < 0)
                        continue;
                    // Values are URL-decoded, so "a%20b" becomes "a b"; unknown keys are skipped.
                    var value = System.Uri.UnescapeDataString(pair[(eq + 1)..]);
                    switch (pair[..eq])
                    {
                        case "code": result.Code = value; break;
                        case "state": result.State = value; break;
                        case "error": result.Error = value; break;
                        case "error_description": result.ErrorDescription = value; break;
                    }
                }
            }
            return result;
        }
    }
}
