/*
 * Backs a settings dialog that works between stored user settings and bindable properties. The
 * constructor copies the stored settings into these properties, turning the numeric recordings
 * scale and overlay distance into checkbox states. The save command turns the states back into
 * values and persists them. Setters raise PropertyChanged, and SelectedEpsgCode is the only one
 * that also writes into userSettings immediately.
 */
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
	public class SettingsViewModel : INotifyPropertyChanged
	{
		private bool _closeTrigger;
		private string _licenseStatus;
		private bool _RefreshIsChecked;
		private bool _ScaleIsChecked;
		private bool _OverlayIsChecked;
		private bool _Is3DChecked;
		private bool _useClientId;
		private string _clientId;
		private string _cyclomediaAccessToken;
		private string _selectedEpsgCode;

		public SettingsViewModel(UserSettings _userSettings)
		{
			// The can-execute delegate always returns true, so the save command is never disabled.
			ButtonCommandSaveUserSettings = new RelayCommand(o => this.ButtonSaveUserSettings(), o => true);

			userSettings = _userSettings;

			// A scale of 1500 leaves the box unchecked, and any other value checks it. Saving then
			// writes 3000, so a stored 2000 comes back as 3000 after a save.
			if (userSettings.RecordingsScale == 1500)
			{
				ScaleIsChecked = false;
			}
			else
			{
				ScaleIsChecked = true;
			}
			// A distance of 5 leaves the box unchecked, and any other value checks it. Saving then
			// writes 15 in its place.
			if(userSettings.OverlayDistance == 5)
			{
				OverlayIsChecked = false;
			}
			else
			{
				OverlayIsChecked = true;
			}
			
			Is3DChecked = userSettings.Is3D;
			// Assigning through the property also writes the value back into userSettings.
			SelectedEpsgCode = userSettings.SelectedEpsgCode;
			UseClientId = userSettings.UseClientId;
			ClientId = userSettings.ClientId;
		}
		public UserSettings userSettings { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;
		public bool RefreshIsChecked
		{
			get { return _RefreshIsChecked; }
			set
			{
				_RefreshIsChecked = value;
				this.RaisePropertyChanged("RefreshIsChecked");
			}
		}
		public bool ScaleIsChecked
		{
			get { return _ScaleIsChecked; }
			set
			{
				_ScaleIsChecked = value;
				this.RaisePropertyChanged("ScaleIsChecked");
			}
		}
		public bool OverlayIsChecked
		{
			get { return _OverlayIsChecked; }
			set
			{
				_OverlayIsChecked = value;
				this.RaisePropertyChanged("OverlayIsChecked");
			}
		}
		public bool Is3DChecked
		{
			get { return _Is3DChecked; }
			set
			{
				_Is3DChecked = value;
				this.RaisePropertyChanged("Is3DChecked");
			}
		}
		public bool UseClientId
		{
			get { return _useClientId; }
			set
			{
				_useClientId = value;
				this.RaisePropertyChanged(nameof(UseClientId));
				// IsUsernamePasswordEnabled is computed from _useClientId, so bindings to it must
				// be told to re-read it as well.
				this.RaisePropertyChanged(nameof(IsUsernamePasswordEnabled));
			}
		}
		public string ClientId
		{
			get { return _clientId; }
			set
			{
				if (_clientId != value)
				{
					_clientId = value;
					this.RaisePropertyChanged(nameof(ClientId));
				}
			}
		}
		public string CyclomediaAccessToken
		{
			get { return _cyclomediaAccessToken; }
			set
			{
				if (_cyclomediaAccessToken != value)
				{
					_cyclomediaAccessToken = value;
					this.RaisePropertyChanged("CyclomediaAccessToken");
				}
			}
		}
		/// <summary>
		/// Has no setter and no notification of its own, and depends on the UseClientId setter to
		/// refresh it.
		/// </summary>
		public bool IsUsernamePasswordEnabled
		{
			get
			{
				return !_useClientId;
			}
		}
		public string licenseStatus
		{
			get { return _licenseStatus; }
			set
			{
				if (_licenseStatus != value)
				{
					_licenseStatus = value;
					this.RaisePropertyChanged("licenseStatus");
				}
			}
		}
		public string SelectedEpsgCode
		{
			get { return _selectedEpsgCode; }
			set
			{
				if (_selectedEpsgCode != value)
				{
					_selectedEpsgCode = value;
					// The change reaches the in-memory settings right away. It is persisted only
					// when SaveSettings runs.
					userSettings.SelectedEpsgCode = value;
					RaisePropertyChanged("SelectedEpsgCode");
				}
			}
		}
		public System.Windows.Input.ICommand ButtonCommandSaveUserSettings { get; set; }
		public System.Windows.Input.ICommand ButtonCommandGenerateLicense { get; set; }
		public bool CloseTrigger
		{
			get { return _closeTrigger; }
			set
			{
				if (_closeTrigger != value)
				{
					_closeTrigger = value;
					this.RaisePropertyChanged("CloseTrigger");
				}
			}
		}

		/// <summary>
		/// Copies each dialog state into userSettings before persisting. An exception is logged and
		/// not rethrown, so some fields may already have been updated in memory.
		/// </summary>
		void ButtonSaveUserSettings()
		{
			try
			{
				// This is the inverse of the constructor mapping: unchecked gives 1500 and checked
				// gives 3000.
				if (ScaleIsChecked == false)
				{
					userSettings.RecordingsScale = 1500;
				}
				else
				{
					userSettings.RecordingsScale = 3000;
				}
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
				if (UseClientId == false)
				{
					userSettings.UseClientId = false;
				}
				else
				{
					userSettings.UseClientId = true;
				}
				userSettings.ClientId = ClientId;
				// This call comes last so that the persisted settings include every assignment
				// above it.
				userSettings.SaveSettings();
			}
			catch (Exception ex)
			{
				Utils.Logger.LogAction(Logger.LogLev.LogError, "ButtonSaveUserSettings" + ex.Message);
			}
		}

		private void RaisePropertyChanged(string propertyName)
		{
			// With no subscribers, raising a notification does nothing.
			if (null != this.PropertyChanged)
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
