/*
 * Builds the CEF settings for the viewer, with a fixed cache folder under local application data,
 * and initializes CEF at most once per process.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.IO;

namespace DalneNix.AutoCAD.PanoramaViewer.Utils
{
    public static class CefSetup
    {
        public static string CachePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CefSharpCache1");

        public static CefSettings CreateSettings()
        {
            var settings = new CefSettings { CachePath = CachePath };
            // These switches stop Chromium from slowing timers and rendering while the window is
            // in the background or hidden.
            settings.CefCommandLineArgs.Add("disable-background-timer-throttling");
            settings.CefCommandLineArgs.Add("disable-renderer-backgrounding");
            settings.CefCommandLineArgs.Add("disable-backgrounding-occluded-windows");
            return settings;
        }

        public static bool EnsureInitialized()
        {
            if (Cef.IsInitialized)
                return true;

            return Cef.Initialize(CreateSettings());
        }
    }
}
