using System;
using System.Windows;
using System.Windows.Navigation;

namespace SafeTree
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public string Version => App.Version;
        public string Copyright => App.Copyright;



        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute is needed on .NET so a URL opens in the default browser instead of
            // being started as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
        }

        public AboutDialog()
        {
            InitializeComponent();
        }
    }
}
