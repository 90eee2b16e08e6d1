/*
 * Opens the online documentation in the system's default browser as soon as the view model is
 * constructed. It also exposes a CloseTrigger property whose changes are reported through
 * PropertyChanged.
 */
using System;
using System.ComponentModel;
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;
using System.IO;
using System.Reflection;
using System.Diagnostics;


namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class HelpViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _closeTrigger;

        /// <summary>
        /// Creating this object has the side effect of launching the browser, and a failure there
        /// is logged, not thrown.
        /// </summary>
        public HelpViewModel(UserSettings _userSettings)
        {
            userSettings = _userSettings;
            ShowHelpFile();
        }

        public UserSettings userSettings { get; set; }

        public bool CloseTrigger
        {
            get
            {
                return this._closeTrigger;
            }
            set
            {
                // Raising the event only on a real change keeps bindings from reacting when the
                // same value is assigned again.
                if (this._closeTrigger != value)
                {
                    this._closeTrigger = value;
                    this.RaisePropertyChanged("CloseTrigger");
                }
            }
        }

        public void ShowHelpFile()
        {
            try
            {
                var url = "https://www.vendor.example/documentation/autodesk/";
                // UseShellExecute lets the shell open the address with the registered browser;
                // starting a web address without it fails on .NET Core.
                ProcessStartInfo info = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                Process.Start(info);
            }
            catch (Exception e)
            {
                Logger.LogAction(Logger.LogLev.LogError, "LoadHelpFile"+e.Message);
            }
        }

        public static string AssemblyFolder
        {
            get
            {
                // CodeBase is a file URI, and the Path taken from UriBuilder is still
                // percent-encoded. Unescaping turns a segment such as My%20Apps into My Apps
                // before the file name is stripped.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            // When there are no subscribers, nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

        }
    }
}
