using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    /// <summary>
    /// Opens the panorama viewer at the centre of the current view: it starts the viewer program
    /// in viewer mode, or moves the one already running.
    /// </summary>
    public class StreetSmartViewModel
    {
        public StreetSmartViewModel(ApplicationSettings applicationSettings, UserSettings userSettings)
        {
            ApplicationSettings = applicationSettings;
            UserSettings = userSettings;
        }

        public ApplicationSettings ApplicationSettings { get; set; }
        public UserSettings UserSettings { get; set; }

        /// <summary>
        /// A window handle of AutoCAD's process; the viewer closes when that process ends.
        /// </summary>
        public IntPtr AddinHandle { get; set; }

        /// <summary>
        /// The add-in's folder; the viewer program lives in PanoramaViewer beside it.
        /// </summary>
        public static string AssemblyFolder => AddIn.AssemblyFolder;

        public void LoadStreetSmartViewer(MessageHandler messageHandler)
        {
            string location = GetLocation();
            if (messageHandler.IsViewerRunning)
            {
                messageHandler.Send(new JObject { ["type"] = "open", ["location"] = location });
                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(Path.GetFullPath(Path.Combine(AssemblyFolder, "../")), "PanoramaViewer", "DalneNix.AutoCAD.PanoramaViewer.exe"),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("--viewer");
            psi.ArgumentList.Add(AddinHandle.ToInt64().ToString(CultureInfo.InvariantCulture));

            messageHandler.Attach(Process.Start(psi));
            messageHandler.Send(CreateInitMessage(location));
            Logger.LogAction(Logger.LogLev.LogInformation, "StreetSmartViewModel: viewer started at {0}", location);
        }

        /// <summary>
        /// The first line the viewer reads: credentials, the service settings and where to open.
        /// </summary>
        public JObject CreateInitMessage(string location)
        {
            var config = JArray.Parse(ApplicationSettings.convertSettings(ApplicationSettings.configSettings()))[0];
            var address = JArray.Parse(ApplicationSettings.convertSettings(ApplicationSettings.adressSettings()))[0];
            var init = new JObject
            {
                ["type"] = "init",
                ["apiKey"] = UserSettings.apiKey,
                ["srs"] = GetDrawingEpsgCode(),
                ["locale"] = config["locale"],
                ["configurationUrl"] = config["configUrl"],
                ["streetsmartApiUrl"] = config["streetsmartApiUrl"],
                ["addressSettings"] = new JObject { ["locale"] = address["locale"], ["database"] = address["database"] },
                ["location"] = location,
            };
            if (UserSettings.UseClientId)
            {
                init["accessToken"] = UserSettings.CyclomediaAccessToken;
            }
            else
            {
                init["username"] = UserSettings.username;
                init["password"] = UserSettings.password;
            }
            return init;
        }

        /// <summary>
        /// Map 3D and Civil 3D know the drawing's coordinate system; plain AutoCAD uses the one
        /// the user picked.
        /// </summary>
        private string GetDrawingEpsgCode()
        {
            return AutoCADHelpers.IsMap3DOrCivil3D()
                ? MapApi.ConvertWktToEpsgCode(MapApi.GetCurrentMapSRS())
                : UserSettings.SelectedEpsgCode;
        }

        /// <summary>
        /// The centre of the current view as "x,y".
        /// </summary>
        private static string GetLocation()
        {
            using (var view = Application.DocumentManager.MdiActiveDocument.Editor.GetCurrentView())
            {
                return string.Format(CultureInfo.InvariantCulture, "{0},{1}", view.CenterPoint.X, view.CenterPoint.Y);
            }
        }
    }
}
