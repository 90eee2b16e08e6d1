using System;
using System.Windows;
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;
using DalneNix.AutoCAD.StreetSmart.ViewModels;

namespace DalneNix.AutoCAD.StreetSmart.Forms
{
    /// <summary>
    /// Lets the user pick the drawing's coordinate system in plain AutoCAD. The DataContext is a
    /// CoordinateSystemViewModel; the choice is stored in the user settings.
    /// </summary>
    public partial class CoordinateSystemWindow : Window
    {
        private readonly UserSettings userSettings;

        public CoordinateSystemWindow(UserSettings userSettings)
        {
            InitializeComponent();
            this.userSettings = userSettings;
        }

        /// <summary>
        /// Fetches the codes the recordings service offers, with the stored credentials.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CoordinateSystemViewModel viewModel)
            {
                try
                {
                    await viewModel.FetchEpsgCodesAsync(userSettings.username, userSettings.password);
                }
                catch (Exception ex)
                {
                    Logger.LogAction(Logger.LogLev.LogError, "CoordinateSystemWindow: " + ex.Message);
                    MessageBox.Show(ex.Message, "Coordinate System", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Stores the chosen code, when there is one, and closes the window.
        /// </summary>
        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CoordinateSystemViewModel viewModel && viewModel.SelectedEpsgCode != null)
            {
                userSettings.SelectedEpsgCode = viewModel.SelectedEpsgCode.Code;
                userSettings.SaveSettings();
            }
            DialogResult = true;
        }
    }
}
