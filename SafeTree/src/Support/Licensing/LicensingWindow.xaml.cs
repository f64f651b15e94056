/*
 * Shows the current license state in a dialog and lets the user create a license request file or
 * open the license folder. The constructor reads the state once from the shared LicenseManager
 * into State and IsGenerateEnabled, which bindings read through PropertyChanged. The generate
 * handler asks for confirmation when a request or license already exists. It then builds a request
 * from the manager, the machine id, OrderId and the radio choice, and writes it into the license
 * folder with the server public key. Finally it opens that folder and closes with a true
 * DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DraleMex.Licensing;
using LicenseManager = DraleMex.Licensing.LicenseManager;
using System.Diagnostics;

namespace SafeTree.Support.Licensing
{
	/// <summary>
	/// Interaction logic for LicensingWindow.xaml
	/// </summary>
	public partial class LicensingWindow : Window, INotifyPropertyChanged
	{
		public LicensingWindow(LicenseManager licenseManager)
		{
			InitializeComponent();
			// PreviewKeyDown tunnels before child controls see the key, so Escape closes the
			// dialog even while a text box has focus.
			this.PreviewKeyDown += (s, e) =>
			{
				if (e.Key == System.Windows.Input.Key.Escape && (Keyboard.Modifiers & ModifierKeys.None) == 0)
				{
					e.Handled = true;
					Close();
				}
			};
			_licenseManager = licenseManager;
			if (_licenseManager.LicenseState == LicenseManager.LicenseStateEnum.FullLicense)
			{
				_isFull = true;
				State = "Full License";
			}
			else if (_licenseManager.LicenseState == LicenseManager.LicenseStateEnum.DemoLicense)
			{
				var expirationDate = _licenseManager.ExpirationDate;
				// TimeSpan.Days drops the fraction, so 2 days 20 hours left shows as 2, and less
				// than a full day either way shows 0.
				var daysLeft = (expirationDate - DateTime.Now).Days;
				State = string.Format("Demo License - {0} days left ({1})",
					daysLeft, expirationDate.ToShortDateString());
			}
			else if (_licenseManager.LicenseState == LicenseManager.LicenseStateEnum.ExpiredLicense)
			{
				State = "Expired License";
			}
			else if (_licenseManager.LicenseState == LicenseManager.LicenseStateEnum.NoLicense)
			{
				State = "No License";
			}
			else if (_licenseManager.LicenseState == LicenseManager.LicenseStateEnum.LicenseRequested)
			{
				State = "License requested";
			}
			else
			{
				State = "Invalid License";
			}
			RaisePropChanged("State");
			// Only a full license disables generating a new request; every other state, including
			// the invalid one, leaves it enabled.
			IsGenerateEnabled = !_isFull;
			RaisePropChanged("IsGenerateEnabled");
		}

		public bool IsGenerateEnabled { get; set; }

		public string State { get; set; }

		public string OrderId { get; set; }

		public bool IsFullChecked
		{
			get => _isFullChecked;
			set
			{
				if (_isFullChecked == value)
				{
					return;
				}
				_isFullChecked = value;
				RaisePropChanged(nameof(IsFullChecked));
			}
		}

		public bool IsDemoChecked
		{
			get => _isDemoChecked;
			set
			{
				if (_isDemoChecked == value)
				{
					return;
				}
				_isDemoChecked = value;
				RaisePropChanged(nameof(IsDemoChecked));
			}
		}
		/// <summary>
		/// Demo starts selected, so unless the user picks full, IsFullChecked stays false and the
		/// request asks for a demo license.
		/// </summary>
		private bool _isDemoChecked = true;

		public event PropertyChangedEventHandler PropertyChanged;

		public void RaisePropChanged(string propName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
		}

		private void BtGenerate_Click(object sender, RoutedEventArgs e)
		{
			string msg = null;
			// With a pending request or an existing license, regenerating invalidates it, so the
			// user must answer Yes; No is the default button and returns before anything is
			// written.
			if (_licenseManager.LicenseState == LicenseManager.LicenseStateEnum.LicenseRequested)
			{
				msg = "A license request already exists. Regenerating the request will invalidate its associated license.\r\n\r\n" +
					"Do you really want to continue?";
			}
			if (_licenseManager.LicenseState == LicenseManager.LicenseStateEnum.DemoLicense ||
				_licenseManager.LicenseState == LicenseManager.LicenseStateEnum.FullLicense)
			{
				msg = "A license already exists. Regenerating the request will invalidate the current license.\r\n\r\n" +
					"Do you really want to continue?";
			}
			if (msg!=null &&
				MessageBox.Show(this, msg, "Info", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
			{
				return;
			}
			// LicenseType depends only on IsFullChecked; IsDemoChecked is not read here.
			var req = new LicenseRequestModel
			{
				AppName = _licenseManager.AppName,
				AppVersion = _licenseManager.AppVersion,
				MachineId = LicenseManager.GetMachineId(),
				OrderId = OrderId,
				LicenseType = (IsFullChecked ? LicenseModel.LicenseTypesEnum.Full : LicenseModel.LicenseTypesEnum.Demo),
			};
			var filename = System.IO.Path.Combine(MainWindow2.LicenseDir, "LicenseRequest.dat");
			byte[] key = Properties.Resources.PublicKey_Server;
			_licenseManager.CreateLicenseRequest(filename, req, key);
			if (!System.IO.Directory.Exists(MainWindow2.LicenseDir))
			{
				MessageBox.Show(this, "License folder does not exist. Try reinstalling the application",
					"Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else
			{
				// UseShellExecute makes the shell open the folder path in its file browser instead
				// of trying to run it as a program.
				Process.Start(new ProcessStartInfo(MainWindow2.LicenseDir) { UseShellExecute = true });
			}
			// A true DialogResult tells the caller of ShowDialog that a request was written.
			DialogResult = true;
			Close();
		}

		/// <summary>
		/// Opens the license folder without generating a request; a missing folder gives the same
		/// error message as in the generate handler.
		/// </summary>
		private void BtFind_Click(object sender, RoutedEventArgs e)
		{
			if (!System.IO.Directory.Exists(MainWindow2.LicenseDir))
			{
				MessageBox.Show(this, "License folder does not exist. Try reinstalling the application",
					"Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			Process.Start(new ProcessStartInfo(MainWindow2.LicenseDir) { UseShellExecute = true });
		}

		LicenseManager _licenseManager;
		bool _isFullChecked;
		/// <summary>
		/// Set only in the constructor, and only for a full license; it decides whether generating
		/// is enabled.
		/// </summary>
		bool _isFull;
	}
}
