using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SafeTree;
using SafeTree.Support.Licensing;

namespace DraleMex.Licensing
{
    /// <summary>
    /// The program's side of the licence manager: its features, the licence files in
    /// MainWindow2.LicenseDir and the periodic check.
    /// </summary>
    public partial class LicenseManager
    {
        private readonly List<(string Id, string Name)> _features;
        private readonly DispatcherTimer _checkTimer;

        /// <summary>
        /// Raised for every feature after each licence check, with whether it is active.
        /// </summary>
        public event Action<string, bool> FeatureLicenseUpdated;

        /// <summary>
        /// The version is given as major.minor and kept in the four-part form that LicenseActions
        /// reads: "1.0" becomes "1.0.0.0". checkPeriod is in seconds.
        /// </summary>
        public LicenseManager(string vendorName, string appId, string appVersion, IEnumerable<(string Id, string Name)> features, int checkPeriod)
            : this(appId, appVersion + ".0.0")
        {
            _features = features.ToList();

            // CreateLicenseRequest writes here before anything checks that the folder exists.
            Directory.CreateDirectory(MainWindow2.LicenseDir);
            LicensePath = Path.Combine(MainWindow2.LicenseDir, "License.dat");
            LocalPrivateKeyPath = Path.Combine(MainWindow2.LicenseDir, "LocalKey.dat");

            // The EC formatters are needed to read and write the private key.
            Security.Security.Init();
            LoadLicense(SafeTree.Properties.Resources.PublicKey_Server);

            _checkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(checkPeriod) };
            _checkTimer.Tick += (s, e) => UpdateLicense();
            _checkTimer.Start();
        }

        /// <summary>
        /// True only for a listed feature while the application is unlocked.
        /// </summary>
        public bool CheckFeature(string featureId)
        {
            return IsAppUnlocked && _features.Any(x => x.Id == featureId);
        }

        /// <summary>
        /// Generating a request invalidates the licence that was there, so it is read again after
        /// the window closes.
        /// </summary>
        public void ShowLicenseManagement()
        {
            var window = new LicensingWindow(this) { Owner = Application.Current.MainWindow };
            window.ShowDialog();
            UpdateLicense();
        }

        private void UpdateLicense()
        {
            LoadLicense(SafeTree.Properties.Resources.PublicKey_Server);
            foreach (var feature in _features)
            {
                FeatureLicenseUpdated?.Invoke(feature.Id, CheckFeature(feature.Id));
            }
        }
    }
}
