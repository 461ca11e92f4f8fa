/*
 * Drives the main page of the GUI by mirroring the shared state in Global as a status line, a pair
 * button, a back-to-normal button and an enable/disable switch, and by routing clicks to other
 * pages or to Global actions. The constructor subscribes to two Global events, status changes and
 * paired-device changes, so the page updates itself whenever either one is raised. Every visual
 * update reached from those events goes through Dispatcher.Invoke, so it works from whichever
 * thread raises them. ToggleBtnClick moves Global.Status through Enabling and
 * CheckingThePairedDevice, or through Disabling and Deactive, while the driver call runs on a
 * worker thread. The navigation buttons and the pair and back-to-normal buttons refuse to act
 * while the status is Enabling or Disabling.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Timer = System.Timers.Timer;
using System.Security.Cryptography;
using Microsoft.Win32;
using Service.Configuration;
using Service.Utilities;
using Logger;
using static PairingToolGuiClient.Properties.Resources;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        /// <summary>
        /// Static, so every MainPage instance shares it. It is taken at the start of ToggleBtnClick
        /// and released in that method's finally block, so only one toggle sequence runs at a time.
        /// Because it is unnamed, it coordinates only within this process.
        /// </summary>
        private static readonly Mutex mutex = new Mutex();

        public MainPage()
        {
            // Both subscriptions are removed again in the finalizer.
            Global.PairedDeviceChangedEventHandler += OnPairedDeviceChanged;
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;

            InitializeComponent();
        }

        /// <summary>
        /// Refreshes the status line and buttons first, then the switch; PageLoaded calls the same
        /// two methods in the reverse order.
        /// </summary>
        private void OnApplicationStatusChanged(object sender, EventArgs e)
        {
            UpdateApplicationStatusText();
            UpdateToggleButton();
        }

        /// <summary>
        /// Global.Downloading is checked before Global.Status and returns early. While a download
        /// runs, only the text changes, and all buttons keep their current state.
        /// </summary>
        private void UpdateApplicationStatusText()
        {
            if(Global.Downloading)
            {
                SetStatusText(". . . Downloading the new version", "#FFCCCCCC");
                return;
            }

            if (Global.Status == ApplicationStatus.Deactive)
            {
                SetStatusText(Properties.Resources.DisabledStatus, "#FFCCCCCC");
                
                // In Deactive both buttons are hidden and disabled, so neither pairing nor leaving
                // OBR mode can be started.
                Dispatcher.Invoke(() => { PairBtn.IsEnabled = false; });
                Dispatcher.Invoke(() => { BackToNormalModeBtn.IsEnabled = false; });
                Dispatcher.Invoke(() => { BackToNormalModeBtn.Visibility = Visibility.Collapsed; });
                Dispatcher.Invoke(() => { PairBtn.Visibility = Visibility.Collapsed; });
            }
            else if (Global.Status == ApplicationStatus.ObrReady)
            {
                // In OBR mode the pair button is hidden, leaving only the back-to-normal button,
                // whose visibility depends on the driver status below.
                Dispatcher.Invoke(() => { PairBtn.Visibility = Visibility.Collapsed; });
                Dispatcher.Invoke(() => { BackToNormalModeBtn.IsEnabled = true; });
                Dispatcher.Invoke(() => { PairBtn.IsEnabled = true; });

                // A disabled driver overrides the OBR text, so the page then looks the same as
                // Deactive: both buttons disabled and the back button hidden.
                switch (Global.Config.DriverStatus)
                {
                    case Service.Configuration.Config.DriverStatusType.Disabled:

                        Dispatcher.Invoke(() => { BackToNormalModeBtn.Visibility = Visibility.Collapsed; });

                        SetStatusText(Properties.Resources.DisabledStatus, "#FFCCCCCC");

                        Dispatcher.Invoke(() => { PairBtn.IsEnabled = false; });
                        Dispatcher.Invoke(() => { BackToNormalModeBtn.IsEnabled = false; });
                        break;

                    default:
                        // Any other driver status shows the OBR text and makes the back-to-normal
                        // button visible; that button was already enabled above.
                        SetStatusText(Properties.Resources.OBRStatus, "#FFCCCCCC");                        
                        Dispatcher.Invoke(() => { BackToNormalModeBtn.Visibility = Visibility.Visible; });
                        break;
                }
            }
            else if (Global.Status == ApplicationStatus.Downloading)
            {
                // This and the next three transitional statuses change only the text, so the
                // buttons stay as the previous status left them.
                SetStatusText(". . . Downloading the new version", "#FFCCCCCC");
            }
            else if(Global.Status == ApplicationStatus.CheckingThePairedDevice)
            {
                SetStatusText(". . . Checking the paired device", "#FFCCCCCC");
            }
            else if (Global.Status == ApplicationStatus.Enabling)
            {
                SetStatusText(". . . Enabling", "#FFCCCCCC");
            }
            else if (Global.Status == ApplicationStatus.Disabling)
            {
                SetStatusText(". . . Disabling", "#FFCCCCCC");
            }
            else
            {
                // Every status not matched above, Active among them, shows an enabled pair button
                // and hides the back-to-normal button.
                Dispatcher.Invoke(() => { PairBtn.IsEnabled = true; });
                Dispatcher.Invoke(() => { BackToNormalModeBtn.IsEnabled = true; });
                Dispatcher.Invoke(() => { BackToNormalModeBtn.Visibility = Visibility.Collapsed; });
                Dispatcher.Invoke(() => { PairBtn.Visibility = Visibility.Visible; });

                if (Global.Config.PairedDevice == null)
                {
                    SetStatusText(Properties.Resources.NoSmartphoneStatus, "#FFCCCCCC");
                }
                else
                {
                    // A paired device shows its model in green (#00BE4D). OnPairedDeviceChanged
                    // writes the same text in the resource red colour instead.
                    SetStatusText("Paired with " + Global.Config.PairedDevice.Model, "#00BE4D");
                }
            }
        }

        private void SettingsBtnClick(object sender, RoutedEventArgs args)
        {
            // This is the same guard the other buttons use: while a toggle is Enabling or
            // Disabling, a message box is shown and nothing else happens.
            if (Global.Status == ApplicationStatus.Disabling || Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\nPlease wait for the current status change operation to complete before initiating another action.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            MainWindow.GoToPage("/Pages/SettingsPage.xaml");
        }

        private void SettingsBtnMouseEnter(object sender, RoutedEventArgs args)
        {
            // This is a hover highlight: the icon turns the resource red colour, and MouseLeave
            // restores black.
            SettingsIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(DaldaBexNormalRedColor);
        }

        private void SettingsBtnMouseLeave(object sender, RoutedEventArgs args)
        {
            SettingsIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void OnPairedDeviceChanged(object sender, EventArgs args)
        {
            // The text is updated only while Active; in any other status the text set by
            // UpdateApplicationStatusText is kept.
            if (Global.Status == ApplicationStatus.Active)
            {
                // Because of the ?. operator, a null PairedDevice and an empty or null model both
                // lead to the no-smartphone text.
                if (String.IsNullOrEmpty(Global.Config.PairedDevice?.Model))
                {
                    SetStatusText( Properties.Resources.NoSmartphoneStatus, "#FFCCCCCC");
                }
                else
                {
                    SetStatusText( "Paired with " + Global.Config.PairedDevice.Model, DaldaBexNormalRedColor);
                }
            }
        }

        private void SetStatusText(string statusText, string statusColor)
        {
            // Dispatcher.Invoke blocks the caller until the label is updated on the UI thread.
            // statusColor must be a string that BrushConverter accepts, such as a #AARRGGBB hex
            // value or a colour name, or ConvertFromString throws.
            Dispatcher.Invoke(new Action(() =>
            {
                StatusLabel.Text = statusText;
                StatusLabel.Foreground = (Brush)new BrushConverter().ConvertFromString(statusColor);
            }));
        }

        private void PairBtnClick(object sender, RoutedEventArgs args)
        {
            // The checks run in this order: toggle in progress, download, OBR mode, then internet.
            // The first one that fails shows its message and stops the method.
            if (Global.Status == ApplicationStatus.Disabling || Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\nPlease wait for the current status change operation to complete before initiating another action.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (Global.Downloading)
            {
                MessageBox.Show("Can't pair a device while download is in progress!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if(Global.Status == ApplicationStatus.ObrReady)
            {
                MessageBox.Show("Can't pair a device while Pairing Tool is in OBR mode!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (Utils.IsConnectedToInternet())
            {
                MainWindow.GoToPage("/Pages/PairingPage.xaml");
            }
            else
            {
                MessageBox.Show("You are not connected to internet!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void BackToNormalModeBtnClick(object sender, RoutedEventArgs args)
        {
            if (Global.Status == ApplicationStatus.Disabling || Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\nPlease wait for the current status change operation to complete before initiating another action.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The page itself is not changed here; any visible change comes only through the
            // Global events that follow.
            Global.Logout();
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Brings the switch and the status line into line with the current Global state each
            // time the page is loaded.
            UpdateToggleButton();
            UpdateApplicationStatusText();
        }

        /// <summary>
        /// Initializes the state of the toggle button using the
        /// application status.
        /// </summary>
        private void UpdateToggleButton()
        {
            // Any exception, for example from a null Global.Config, is logged instead of being
            // thrown into the event handler that called this.
            try
            {
                // When OBR is set, the switch is not driven by the status. Only its caption
                // follows its current IsChecked value, and the second caption line is hidden.
                if (Global.Config.OBR != null)
                {

                    Dispatcher.Invoke(new Action(() =>
                    {
                        ToggleTxtLine2.Visibility = Visibility.Collapsed;

                        if(ToggleButton.IsChecked == true)
                        {
                            ToggleTxtLine1.Text = "Disable Pairing Tool";
                        }
                        else
                        {
                            ToggleTxtLine1.Text = "Enable Pairing Tool";
                        }
                    }));
                }
                else
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ToggleTxtLine2.Visibility = Visibility.Visible;

                        // Without OBR, the status sets IsChecked. Any status other than these
                        // three, such as Enabling, leaves the switch and its caption untouched.
                        if (Global.Status == ApplicationStatus.Deactive)
                        {
                            ToggleButton.IsChecked = false;
                            ToggleTxtLine1.Text = Properties.Resources.ToggleTxtDisabledLine1;
                        }
                        else if ((Global.Status == ApplicationStatus.Active) || (Global.Status == ApplicationStatus.CheckingThePairedDevice))
                        {
                            ToggleButton.IsChecked = true;
                            ToggleTxtLine1.Text = Properties.Resources.ToggleTxtLine1;
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to update the Toggle Button. Error: {ex}");
            }
        }

        /// <summary>
        /// Hover colours are a light grey background with the resource red text; MouseLeave
        /// restores a white background and black text.
        /// </summary>
        private void PairBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            PairBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            PairBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(DaldaBexNormalRedColor);
        }

        private void PairBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            PairBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            PairBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }
        /// <summary>
        /// Uses the same hover scheme as PairBtn.
        /// </summary>
        private void BackToNormalModeBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            BackToNormalModeBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            BackToNormalModeBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(DaldaBexNormalRedColor);
        }

        private void BackToNormalModeBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            BackToNormalModeBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            BackToNormalModeBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// Called when we need to switch active / deactive states.
        /// </summary>
        /// <param name="sender">Toggle Button</param>
        /// <param name="e"></param>
        private async void ToggleBtnClick(object sender, RoutedEventArgs e)
        {
            // Blocks the UI thread until the static mutex is free. The awaits below resume on the
            // dispatcher thread, so ReleaseMutex in the finally block runs on the thread that
            // acquired the mutex.
            mutex.WaitOne();
            // Disabling the switch blocks further clicks for the whole sequence; both branches and
            // the catch block enable it again.
            ToggleButton.IsEnabled = false;
            // Saved so the catch block can restore the status that held before the click.
            var status = Global.Status;

            try
            {
                ToggleButtonLoadingGif.Visibility = Visibility.Visible;

                // By the time Click fires, IsChecked already holds the new state, so true means
                // the user has just switched the tool on.
                if (ToggleButton.IsChecked == true)
                {
                    Global.Status = ApplicationStatus.Enabling;
                    // The driver call runs on a thread-pool thread so the UI stays responsive; the
                    // fixed 3000 ms delay then passes before the next step.
                    await Task.Run(() => Global.EnableDriver());
                    await Task.Delay(3000);
                    
                    ToggleButtonLoadingGif.Visibility = Visibility.Collapsed;

                    // Enabling ends in CheckingThePairedDevice, not Active; this method sets no
                    // later status after Global.Init. UpdateToggleButton keeps the switch checked
                    // in either status.
                    Global.Status = ApplicationStatus.CheckingThePairedDevice;
                    await Task.Run(() => Global.Init(false, true));
                    // The switch is usable again only once the paired device has been checked.
                    ToggleButton.IsEnabled = true;
                }
                else
                {
                    // Disabling mirrors enabling, but this method sets Deactive itself after the
                    // wait and hides the loading image only after that status change.
                    Global.Status = ApplicationStatus.Disabling;
                    await Task.Run(() => Global.DisableDriver());
                    await Task.Delay(3000);

                    Global.Status = ApplicationStatus.Deactive;
                    ToggleButtonLoadingGif.Visibility = Visibility.Collapsed;
                    ToggleButton.IsEnabled = true;
                }

            }
            catch (Exception ex)
            {
                Log.Error($"Error while toggling driver state: {ex}");
                MessageBox.Show("Failed to change the application status!\nPlease make sure DaldaBex Pairing Tool service is running.\nError: " + ex.Message, "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                // The status, and with it the switch, goes back to what it was before the click.
                if (Global.Status == ApplicationStatus.Enabling || Global.Status == ApplicationStatus.Disabling)
                {
                    // For example, a failure in DisableDriver leaves Disabling, which is reset to
                    // the saved status such as Active. A failure in Global.Init comes after
                    // CheckingThePairedDevice was set, so that status is kept.
                    Global.Status = status;
                }
                ToggleButtonLoadingGif.Visibility = Visibility.Collapsed;
                ToggleButton.IsEnabled = true;
            }
            finally
            {
                // Runs on every path, including after the catch block, so the next toggle is never
                // left waiting.
                mutex.ReleaseMutex();
            }
        }

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same in-progress guard as the other buttons.
            if (Global.Status == ApplicationStatus.Disabling || Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\nPlease wait for the current status change operation to complete before initiating another action.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            try
            {
                // e.Handled is set only when the start succeeds. A failure is only logged, and the
                // user sees no message.
                Process.Start(new ProcessStartInfo(Properties.Resources.HelpUrl));
                e.Handled = true;
            }
            catch(Exception ex)
            {
                Log.Error("Failed to open the help URL. Error: " + ex.Message);
            }
        }

        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same in-progress guard before navigating to the about page.
            if (Global.Status == ApplicationStatus.Disabling || Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\nPlease wait for the current status change operation to complete before initiating another action.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            MainWindow.GoToPage("/Pages/AboutPage.xaml");
        }

        ~MainPage()
        {
            // Removes the two handlers that the constructor added.
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
            Global.PairedDeviceChangedEventHandler -= OnPairedDeviceChanged;
        }
    }
}
