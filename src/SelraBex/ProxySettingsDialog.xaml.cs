/*
 * Edits the proxy credentials held in static BesParams properties.
 */
using System.Windows;
using MahApps.Metro.Controls;
using SelraBex.Lib.Core;

namespace SelraBex
{
    /// <summary>
    /// Asks the user name and password of the system proxy.
    /// </summary>
    public partial class ProxySettingsDialog : MetroWindow
    {
        public ProxySettingsDialog()
        {
            InitializeComponent();
            // Stored null values appear as empty boxes.
            TxtUserName.Text = BesParams.ProxyUserName ?? string.Empty;
            TxtPassword.Password = BesParams.ProxyPassword ?? string.Empty;
        }

        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            // Values are written back only on save, and empty input overwrites them too.
            BesParams.ProxyUserName = TxtUserName.Text;
            BesParams.ProxyPassword = TxtPassword.Password;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
