using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Logger;
using Config = Service.Configuration.Config;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// The proxy of the server calls: the system's or a manual one, saved to the config file; the
    /// service is restarted to take it.
    /// </summary>
    public partial class ProxyPage : Page
    {
        public ProxyPage()
        {
            InitializeComponent();
            // Only a manual proxy fills the fields. A missing section or the system source leaves
            // them as the XAML sets them.
            Config.ProxyConfig proxy = Config.Load().Proxy;
            if (proxy != null && proxy.Source == Config.ProxySource.Manual)
            {
                ManualProxyRadio.IsChecked = true;
                HostBox.Text = proxy.Host;
                PortBox.Text = proxy.Port;
                UsernameBox.Text = proxy.Username;
                PasswordBox.Password = proxy.Password;
            }
        }

        /// <summary>
        /// Radio Checked events can fire while InitializeComponent is still loading the XAML,
        /// before ManualFields is assigned. The null check covers that case.
        /// </summary>
        private void ModeChanged(object sender, RoutedEventArgs e)
        {
            if (ManualFields != null)
            {
                ManualFields.IsEnabled = ManualProxyRadio.IsChecked == true;
            }
        }

        private void SaveBtnClick(object sender, RoutedEventArgs e)
        {
            bool manual = ManualProxyRadio.IsChecked == true;
            // The port must parse as a ushort, 0 to 65535. "8080" passes, while "70000" and "80a"
            // do not.
            if (manual && (String.IsNullOrWhiteSpace(HostBox.Text) || !ushort.TryParse(PortBox.Text, out _)))
            {
                MessageBox.Show("Please enter the proxy's host and port.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                Config config = Config.Load();
                // Host, port and credentials are nulled for the system source, so an earlier
                // manual proxy is not kept.
                config.Proxy = new Config.ProxyConfig
                {
                    Source = manual ? Config.ProxySource.Manual : Config.ProxySource.System,
                    Host = manual ? HostBox.Text.Trim() : null,
                    Port = manual ? PortBox.Text.Trim() : null,
                    Username = manual ? UsernameBox.Text : null,
                    Password = manual ? PasswordBox.Password : null
                };
                config.Save();
                // The in-memory config is changed only after Save has succeeded.
                Global.Config.Proxy = config.Proxy;
                Log.Info("Proxy settings saved.");
                // GoBack does not wait for the restart to finish.
                Task.Run(() => Utilities.Utils.RestartService());
                MainWindow.GoBack();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to save the proxy settings. Error: " + ex.Message);
                MessageBox.Show("Failed to save the proxy settings!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BackBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }
    }
}
