using System.Windows;
using SafeTree.Properties;
using DraleMex.Licensing;
using System.Reflection;
using System.Windows.Media;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace SafeTree
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public const string SAFETREE_FEATURE_ID = "SafeFTA";
        private const string VENDOR_NAME = "Vallarix";
        private const string APP_ID = "SafeFTA";

        public static LicenseManager LicenseManager { get; }
        public static string Version { get; }
        public static string Copyright { get; }

        static App()
        {
            FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            string mmVersion = $"{fvi.ProductMajorPart}.{fvi.ProductMinorPart}";
            string appVersion = mmVersion;
            if (fvi.ProductBuildPart > 0) appVersion += $".{fvi.ProductBuildPart}";
            if (fvi.ProductPrivatePart > 0) appVersion += $"-rc{fvi.ProductPrivatePart}";
            Version = appVersion;

            Copyright = fvi.LegalCopyright;

            // The license manager gets only the major.minor string, so builds and release
            // candidates of one minor version pass it the same version.
            LicenseManager = new LicenseManager(VENDOR_NAME, APP_ID, mmVersion, new List<(string, string)>() { (SAFETREE_FEATURE_ID, "SafeTree") }, 60);
        }

        public static string Arg { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (e.Args.Any()) Arg = e.Args[0];

            if (!Settings.Default.UseHwAcceleration) DisableHwAcceleration();
        }

        private void DisableHwAcceleration()
        {
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }
    }
}
