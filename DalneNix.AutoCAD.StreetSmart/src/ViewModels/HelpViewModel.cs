/*
 * Opens the online help page in the default browser as soon as the view model is built, and logs
 * any launch failure instead of throwing. It also offers a CloseTrigger flag that a bound view can
 * observe, plus a helper that finds the folder of the running assembly.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class HelpViewModel : INotifyPropertyChanged
    {
        private bool _closeTrigger;

        public HelpViewModel(UserSettings _userSettings)
        {
            userSettings = _userSettings;
            // The help page opens once for each HelpViewModel that is created.
            ShowHelpFile();
        }
        public UserSettings userSettings { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public bool CloseTrigger
        {
            get { return _closeTrigger; }
            set
            {
                // The equality check keeps assignments that change nothing from raising a
                // notification.
                if (_closeTrigger != value)
                {
                    _closeTrigger = value;
                    this.RaisePropertyChanged("CloseTrigger");
                }
            }
        }

        public void ShowHelpFile()
        {
            try
            {                
                string helpsDir = "https://www.docs-vendor.example/documentation/autodesk/";
                // UseShellExecute lets the shell hand the web address to the registered browser,
                // rather than treating it as the path of a program to run.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = helpsDir, UseShellExecute = true });
            }
            catch(Exception ex)
            {
                Utils.Logger.LogAction(Logger.LogLev.LogError, "LoadHelpFile" + ex.Message);
            }
        }
        public static string AssemblyFolder
        {
            get
            {
                // CodeBase is a file URI, and UriBuilder.Path returns its escaped path. Unescaping
                // turns sequences such as %20 back into spaces before the directory is taken.
                var path = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Path;
                return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(path));
            }
        }
        

        private void RaisePropertyChanged(string propertyName)
        {
            // When no handler is subscribed, raising a notification does nothing.
            if (null != this.PropertyChanged)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
