/*
 * Settings window with a single option, hardware acceleration. The value is loaded from the
 * application's saved settings into a SettingsModel, which serves as the DataContext. Only the OK
 * button writes the value back and persists it, so closing the window any other way discards the
 * edit.
 */
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SafeTree
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window
    {
        public SettingsModel SettingData { get; set; }

        public SettingsDialog()
        {
            InitializeComponent();
            this.SettingData = new SettingsModel();
            // Bindings in the window resolve against the model from here on.
            this.DataContext = SettingData;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            this.SettingData.Save();
            this.Close(); 
        }
    }

    public class SettingsModel : INotifyPropertyChanged
    {
        private bool _useHwAcceleration;
        public bool UseHwAcceleration
        {
            get { return _useHwAcceleration; }
            // Raises on every assignment, even an unchanged one; CallerMemberName fills in the
            // property's own name.
            set { _useHwAcceleration = value; this.RaisePropChanged(); }
        }

        public SettingsModel()
        {
            var settingData = Properties.Settings.Default;
            this.UseHwAcceleration = settingData.UseHwAcceleration;
        }
        public void Save()
        {
            var settingData = Properties.Settings.Default;
            settingData.UseHwAcceleration = this.UseHwAcceleration;
            // The edited value is first copied into the shared settings object and then written to
            // storage.
            settingData.Save(); 
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
