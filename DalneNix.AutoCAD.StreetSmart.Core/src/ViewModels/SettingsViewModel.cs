/*
 * Backs the settings window. The constructor turns stored UserSettings values into checkbox flags
 * and text fields, and the bound properties raise PropertyChanged so the view stays current. The
 * save command turns the flags back into concrete values on userSettings and persists them. Only
 * SelectedEpsgCode writes through to userSettings as soon as it changes; other edits reach the
 * settings only when the save command runs. A separate method sets up a license window on the
 * AutoCAD command context and saves the settings it ends up holding.
 */
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using Autodesk.AutoCAD.ApplicationServices.Core;

using DalneNix.AutoCAD.StreetSmart.Forms;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public UserSettings userSettings { get; set; }
        public SettingsViewModel(UserSettings _userSettings)
        {
            // The save command ignores its parameter, and its predicate returns true, so it is
            // always enabled.
            ButtonCommandSaveUserSettings = new RelayCommand(_ => ButtonSaveUserSettings(), _ => true);
            userSettings = _userSettings;
            // A stored scale of exactly 1500 loads as unchecked and any other value as checked;
            // since saving writes only 1500 or 3000, a stored 2000 would be saved back as 3000.
            if (userSettings.RecordingsScale == 1500)
            {
                ScaleIsChecked = false;
            }
            else
            {
                ScaleIsChecked = true;
            }

            // Same mapping for overlay distance: exactly 5 loads as unchecked, anything else as
            // checked and is later saved as 15.
            if (userSettings.OverlayDistance == 5)
            {
                OverlayIsChecked = false;
            }
            else
            {
                OverlayIsChecked = true;
            }

            Is3DChecked = userSettings.Is3D;
            // userSettings must be assigned before this line because the setter writes the value
            // back into it; when the stored value is null the equality check skips the setter body
            // and no change event fires.
            SelectedEpsgCode = userSettings.SelectedEpsgCode;

            // Initialize Client ID properties from user settings
            UseClientId = userSettings.UseClientId;
            ClientId = userSettings.ClientId;
        }

        private bool _ScaleIsChecked;
        public bool ScaleIsChecked
        {
            get => _ScaleIsChecked;
            set
            {
                _ScaleIsChecked = value;
                RaisePropertyChanged(nameof(ScaleIsChecked));
            }
        }
        private bool _OverlayIsChecked;
        public bool OverlayIsChecked
        {
            get => _OverlayIsChecked;
            set
            {
                _OverlayIsChecked = value;
                RaisePropertyChanged(nameof(OverlayIsChecked));
            }
        }

        private bool _Is3DChecked;
        public bool Is3DChecked
        {
            get => _Is3DChecked;
            set
            {
                _Is3DChecked = value;
                RaisePropertyChanged(nameof(Is3DChecked));
            }
        }

        private string? _selectedEpsgCode;
        public string? SelectedEpsgCode
        {
            get => _selectedEpsgCode;
            set
            {
                if (_selectedEpsgCode != value)
                {
                    _selectedEpsgCode = value;
                    userSettings.SelectedEpsgCode = value;
                    RaisePropertyChanged(nameof(SelectedEpsgCode));
                }
            }
        }

        private  bool _useClientId;
        public bool UseClientId
        {
            get => _useClientId;
            set
            {
                _useClientId = value;
                RaisePropertyChanged(nameof(UseClientId)); 
                RaisePropertyChanged(nameof(IsUsernamePasswordEnabled)); // Notify dependent property
            }
        }

        private string? _clientId;
        public string? ClientId
        {
            get => _clientId;
            set
            {
                if (_clientId != value)
                {
                    _clientId = value; 
                    RaisePropertyChanged(nameof(ClientId)); 
                }
            }
        }

        private string? _cyclomediaAccessToken;
        public string? CyclomediaAccessToken
        {
            get => _cyclomediaAccessToken;
            set
            {
                if (_cyclomediaAccessToken != value)
                {
                    _cyclomediaAccessToken = value;
                    RaisePropertyChanged(nameof(CyclomediaAccessToken));
                }
            }
        }


        /// <summary>
        /// Has no setter and is derived from the client-ID flag, so it changes only through
        /// UseClientId, whose setter raises its change event.
        /// </summary>
        public bool IsUsernamePasswordEnabled
        {
            get 
            {
                return !_useClientId; 
            }
        }

        private string? _licenseStatus;
        public string? licenseStatus { 
            get {
                return _licenseStatus;
            }
            set {
                if (_licenseStatus != value)
                {
                    _licenseStatus = value;
                    RaisePropertyChanged(nameof(licenseStatus));
                }
            }
        }
        public ICommand ButtonCommandSaveUserSettings { get; set; }
        public ICommand ButtonCommandGenerateLicense { get; set; }

        private bool _closeTrigger;
        /// <summary>
        /// Raises PropertyChanged only on an actual change, so setting it to true twice notifies
        /// once.
        /// </summary>
        public bool CloseTrigger
        {
            get => _closeTrigger;
            set
            {
                if (_closeTrigger != value)
                {
                    _closeTrigger = value;
                    RaisePropertyChanged(nameof(CloseTrigger));
                }
            }
        }
        public bool IsAutoCAD
        {
            get
            {
 
                // Recomputed on every read from the active product name and never announced
                // through PropertyChanged; only the exact string "AutoCAD" gives true.
                return (AutoCADHelpers.GetActiveAutodeskProduct() == "AutoCAD" ) ? true : false ;
            }
        }
        /// <summary>
        /// Copies the view-model state into userSettings and calls SaveSettings; any exception is
        /// logged and swallowed, so the view gets no failure signal.
        /// </summary>
        async private void ButtonSaveUserSettings()
        {
            try
            {
                // Inverse of the constructor mapping: unchecked scale gives 1500 and checked gives
                // 3000.
                if (ScaleIsChecked == false)
                {
                    userSettings.RecordingsScale = 1500;
                }
                else
                {
                    userSettings.RecordingsScale = 3000;
                }

                // Unchecked overlay gives 5 and checked gives 15.
                if (OverlayIsChecked == false)
                {
                    userSettings.OverlayDistance = 5;
                }
                else
                {
                    userSettings.OverlayDistance = 15;
                }

                if (Is3DChecked == false)
                {
                    userSettings.Is3D = false;
                }
                else
                {
                    userSettings.Is3D = true;
                }

                if(UseClientId == false)
                {
                    userSettings.UseClientId = false;
                }
                else
                {
                    userSettings.UseClientId = true;
                }
                // ClientId is copied as is, including null, whatever UseClientId holds.
                userSettings.ClientId = ClientId;

                userSettings.SaveSettings();
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ButtonSaveUserSettings" + ex.Message);
            }
        }
        /// <summary>
        /// Runs inside AutoCAD's command context, replaces userSettings with whatever the license
        /// window's DataContext holds, and saves it.
        /// </summary>
        void ExecuteActivateLicense()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(
                    async (data) =>
                    {
                        // This inner try is needed because exceptions thrown inside the async
                        // delegate do not reach the outer catch, which only covers the scheduling
                        // call.
                        try
                        {
                            ActivateLicenseWindow wActivateLicense = new ActivateLicenseWindow { DataContext = userSettings };
                            // If the DataContext is not a UserSettings, the as cast yields null,
                            // the SaveSettings call then throws, and the inner catch logs it.
                            userSettings = ( wActivateLicense.DataContext as UserSettings);
                            userSettings.SaveSettings();
                        }
                        catch (Exception e)
                        {
                            Logger.LogAction(Logger.LogLev.LogError, "ExecuteActivateLicense (async): " + e.Message);
                        }
                    }, null);
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ExecuteActivateLicense" + ex.Message);
            }
        }
        
        private void RaisePropertyChanged(string propertyName)
        {
            // Does nothing when no handler is attached; the name passed must match the bound
            // property name for the view to refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
