using System;
using System.IO;
using DalneNix.AutoCAD.StreetSmart.Utils;

namespace DalneNix.AutoCAD.StreetSmart.Settings
{
    /// <summary>
    /// The user's settings, stored as UserSettings.xml beside ApplicationSettings.xml in the
    /// add-in's folder. A new instance holds what the file holds, or the defaults without one.
    /// </summary>
    public class UserSettings
    {
        public const string SettingsFile = "UserSettings.xml";

        /// <summary>
        /// Set while the file is read, because XmlSerializer builds its object with the public
        /// constructor too.
        /// </summary>
        [ThreadStatic]
        private static bool loading;

        public UserSettings()
        {
            if (!loading)
            {
                Refresh();
            }
        }

        public string username { get; set; }
        public string password { get; set; }
        public string apiKey { get; set; }
        public bool UseClientId { get; set; }
        public string ClientId { get; set; }
        public string CyclomediaAccessToken { get; set; }
        public int RecordingsScale { get; set; } = 1500;
        public int OverlayDistance { get; set; } = 5;
        public bool Is3D { get; set; }
        public string SelectedEpsgCode { get; set; }

        private static string SettingsPath => Path.Combine(AddIn.AssemblyFolder, SettingsFile);

        public void SaveSettings()
        {
            SerializationHelper.SerializeToXmlFile(this, SettingsPath, true);
        }

        /// <summary>
        /// Reads the stored settings again. Without a file the current values stay.
        /// </summary>
        public void Refresh()
        {
            if (!File.Exists(SettingsPath))
            {
                return;
            }

            UserSettings stored;
            loading = true;
            try
            {
                stored = SettingsPath.LoadFromFile<UserSettings>();
            }
            finally
            {
                loading = false;
            }

            username = stored.username;
            password = stored.password;
            apiKey = stored.apiKey;
            UseClientId = stored.UseClientId;
            ClientId = stored.ClientId;
            CyclomediaAccessToken = stored.CyclomediaAccessToken;
            RecordingsScale = stored.RecordingsScale;
            OverlayDistance = stored.OverlayDistance;
            Is3D = stored.Is3D;
            SelectedEpsgCode = stored.SelectedEpsgCode;
        }
    }
}
