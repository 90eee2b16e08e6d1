using System.Windows;

namespace DalneNix.AutoCAD.StreetSmart.Forms
{
    /// <summary>
    /// The settings view model creates this window with the user settings as DataContext.
    /// </summary>
    public partial class ActivateLicenseWindow : Window
    {
        public ActivateLicenseWindow()
        {
            InitializeComponent();
        }
    }
}
