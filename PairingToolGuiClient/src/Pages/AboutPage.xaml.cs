using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// The version, and the update check: a newer version is offered for download and install.
    /// </summary>
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            Global.UpdateCheckingStatusEventHandler += OnUpdateCheckingStatusChanged;
            // One direct call makes the controls match the current checking state on load, not
            // only after the next change.
            OnUpdateCheckingStatusChanged(null, null);
        }

        private void PageUnloaded(object sender, RoutedEventArgs e)
        {
            // The event is static, so without this it would keep the page alive and update hidden
            // controls.
            Global.UpdateCheckingStatusEventHandler -= OnUpdateCheckingStatusChanged;
        }

        private void OnUpdateCheckingStatusChanged(object sender, EventArgs e)
        {
            // The event can be raised from the update-check worker thread.
            Dispatcher.Invoke(() =>
            {
                CheckForUpdatesBtn.IsEnabled = !Global.CheckingForUpdate;
                CheckForUpdatesText.Text = Global.CheckingForUpdate ? "Checking for updates" : "Check for updates";
                CheckingForUpdateGif.Visibility = Global.CheckingForUpdate ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void CheckForUpdatesBtnClick(object sender, RoutedEventArgs e)
        {
            // The button and label are not changed here. They follow Global.CheckingForUpdate
            // through the status event.
            Task.Run(() => Global.CheckForUpdates(false));
        }

        private void BackBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }
    }
}
