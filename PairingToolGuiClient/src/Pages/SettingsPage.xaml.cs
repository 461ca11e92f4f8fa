/*
 * Shows and changes application-wide settings held in the static Global object. When the page is
 * built, and again each time Global raises its status-change event, the admin button text and its
 * sign-in/sign-out icons are set from Global.Status and from whether Global.Config.OBR exists.
 * Clicking that button uses the same status to choose an action: log out, offer to enable the
 * driver first, or open the login URL once download and internet checks pass. The user interaction
 * monitoring switch is read from Global.Config when the page loads; a click asks the service over
 * gRPC to change it, and the config is written only when the service succeeds. The other handlers
 * navigate to other pages or open the help URL, and swap colours on hover; Connect, which runs
 * during InitializeComponent, binds the named controls to their fields and handlers.
 */
using FontAwesome.WPF;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Utils = Service.Utilities.Utils;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Apart from the control fields and _contentLoaded, the page keeps no state of its own; every
    /// decision reads or writes Global.
    /// </summary>
    public class SettingsPage : Page, System.Windows.Markup.IComponentConnector
    {
        #region Constructor
        /// <summary>
        /// Order matters here: the status handler is attached first so later changes refresh the
        /// page. InitializeComponent must finish before UpdateLoginText, because that method writes
        /// to AdminBtn and both icons, and those fields stay null until Connect assigns them.
        /// </summary>
        public SettingsPage()
        {
            // The event is static on Global, so the delegate keeps a reference to this page
            // instance for as long as the subscription lasts.
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;
            InitializeComponent();
            // Sets the starting label and icons from whatever status is current when the page is
            // built.
            UpdateLoginText();
        }

        /// <summary>
        /// Every status change, whatever its sender or arguments, re-runs the same label logic.
        /// UpdateLoginText moves to the UI thread itself, so this handler may run on any thread.
        /// </summary>
        private void OnApplicationStatusChanged(object sender, EventArgs e)
        {
            UpdateLoginText();
        }
        #endregion
        #region Events

        /// <summary>
        /// Wired to Loaded as connection id 1, so it runs each time the page is loaded. Each load
        /// re-syncs the switch with the stored monitoring status.
        /// </summary>
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the Disabled value turns the switch off; any other status value shows it as
                // on.
                if (Global.Config.UserInteractionMonitoringSettings.Status == Service.Configuration.Config.UserInteractionMonitoringStastus.Disabled)
                {
                    UserInteractionMonitoringToggleButton.IsChecked = false;
                }
                else
                {
                    UserInteractionMonitoringToggleButton.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                // If any link in the config chain is null, the exception lands here. The switch
                // keeps its current state and the page still loads.
                Logger.Log.Error("Failed to update the User Interaction Monitoring toggle button status. Error: " + ex.Message);
            }
        }
        #endregion
        #region Functions
        /// <summary>
        /// Gives one of two results. The disable label with the sign-out icon appears when status
        /// is ObrReady, or when it is Deactive and an OBR config exists. The enable label with the
        /// sign-in icon appears in every other case, including Deactive with no OBR config. The
        /// visible icon always matches the action the label offers.
        /// </summary>
        private void UpdateLoginText()
        {
            // Dispatcher.Invoke runs the block synchronously on the thread that owns AdminBtn and
            // the icons. Callers such as the static status event need not be on that thread.
            Dispatcher.Invoke(() =>
            {
                if (Global.Status == ApplicationStatus.ObrReady)
                {
                    string userName = Global.Config.OBR.UserName;
                    // Worked example: a 15-character name keeps its first 10 characters and gains
                    // "...", giving 13 characters. A name of 10 characters or fewer is left
                    // unchanged.
                    if (userName.Length > 10)
                    {
                        userName = userName.Substring(0, 10) + "...";
                    }
                    AdminBtn.Text = "Disable on behalf registration mode";
                    SignInIcon.Visibility = Visibility.Collapsed;
                    SignOutIcon.Visibility = Visibility.Visible;
                }
                else if (Global.Status == ApplicationStatus.Deactive)
                {
                    // In Deactive status, the presence of the OBR config, not the status, decides
                    // the label. This matches the branch AdminBtnClick takes for the same state.
                    if (Global.Config.OBR != null)
                    {
                        string userName = Global.Config.OBR.UserName;
                        if (userName.Length > 10)
                        {
                            userName = userName.Substring(0, 10) + "...";
                        }
                        AdminBtn.Text = "Disable on behalf registration mode";
                        SignInIcon.Visibility = Visibility.Collapsed;
                        SignOutIcon.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        AdminBtn.Text = "Enable on behalf registration mode";
                        SignInIcon.Visibility = Visibility.Visible;
                        SignOutIcon.Visibility = Visibility.Collapsed;
                    }

                }
                else
                {
                    AdminBtn.Text = "Enable on behalf registration mode";
                    SignInIcon.Visibility = Visibility.Visible;
                    SignOutIcon.Visibility = Visibility.Collapsed;
                }
            });
        }
        #endregion
        #region UI Events
        /// <summary>
        /// The branch order mirrors UpdateLoginText, so a click does what the label says. In
        /// ObrReady, or in Deactive with an OBR config, it signs out; otherwise it starts a
        /// sign-in. The download and internet checks apply only on that sign-in path.
        /// </summary>
        private void AdminBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Global.Status == ApplicationStatus.ObrReady)
                {
                    Global.Logout();
                    MainWindow.GoBack();
                }
                else if (Global.Status == ApplicationStatus.Deactive)
                {
                    // In Deactive status with no OBR config, sign-in cannot start until the user
                    // agrees to enable the driver.
                    if (Global.Config.OBR == null)
                    {
                        if (MessageBox.Show("You can't login as admin or logout when Pairing Tool is disabled.\nDo you want to enabled it now?", "DaldaBex Pairing Tool", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // If EnableDriver throws, the status stays Deactive. The inner
                                // catch reports the error, so the outer "Operation failed" message
                                // is not shown as well.
                                Global.EnableDriver();
                                // Waits 3000 ms on the calling thread before marking the status
                                // Active; here that thread is the one that raised the click.
                                Thread.Sleep(3000);
                                Global.Status = ApplicationStatus.Active;
                                // Re-enters the handler with status now Active, so it falls
                                // through to the download and internet checks and, if both pass,
                                // opens the login URL. The null event args are never read by this
                                // handler.
                                AdminBtnClick(this, null);
                            }
                            catch (Exception err)
                            {
                                Logger.Log.Error("Failed to enable the driver. Error: " + err.Message);
                                MessageBox.Show("Failed to enable Pairing Tool!\nPlease make sure DaldaBex Pairing Tool service is running.\nError: " + err.Message, "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }
                    }
                    else
                    {
                        // Deactive with an OBR config present signs out exactly as ObrReady does,
                        // then returns to the previous page.
                        Global.Logout();
                        MainWindow.GoBack();
                    }
                }
                else if (Global.Status == ApplicationStatus.Downloading || Global.Downloading)
                {
                    // Either the Downloading status or the separate Global.Downloading flag blocks
                    // the action, so a download tracked only by the flag still counts.
                    MessageBox.Show("Can't toggle OBR when download is in progress!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if (Utils.IsConnectedToInternet())
                {
                    // Opens the login URL from the resources, then goes back right away. The
                    // handler does not wait for the launched process or for sign-in to finish.
                    Process.Start(new ProcessStartInfo(Properties.Resources.LoginUrl));
                    MainWindow.GoBack();
                }
                else
                {
                    // Reached only when no download is running and the connectivity check returned
                    // false; nothing is launched and the page stays put.
                    MessageBox.Show("You are not connected to internet!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception err)
            {
                // The {0} placeholder puts the full exception text into the log, while the user
                // sees only its message.
                Logger.Log.Error(string.Format("Failed to toggle the OBR mode. Error: {0}", err));
                MessageBox.Show("Operation failed!\nError: " + err.Message, "DaldaBex Pairing Tool", MessageBoxButton.OKCancel, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Hover styling: the background becomes an opaque light ARGB colour, and the text and both
        /// icons take the colour string from the resources. MouseLeave restores white and black.
        /// The other enter/leave pairs below follow the same pattern for their own button and icon.
        /// </summary>
        private void AdminBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // Each call builds a new BrushConverter and parses the colour string; a resource
            // string that does not parse as a colour makes ConvertFromString throw.
            AdminBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            AdminBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            SignInIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            SignOutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void AdminBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            AdminBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            AdminBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            SignInIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            SignOutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void ProxyBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            ProxyBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            ProxyBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void ProxyBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            ProxyBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            ProxyBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// The relative URI resolves against this application's page resources. The page's
        /// NavigationService, taken from the hosting navigator, carries out the move.
        /// </summary>
        private void AboutBtnClick(object sender, RoutedEventArgs e)
        {
            Uri u = new Uri("/Pages/AboutPage.xaml", UriKind.Relative);
            NavigationService.Navigate(u);
        }

        private void AboutBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            AboutBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            AboutBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            AboutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void AboutBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            AboutBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            AboutBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            AboutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// Opens the help URL from the resources. On failure the error is only logged, and in
        /// either case the page then navigates to the main page.
        /// </summary>
        private void HelpBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Properties.Resources.HelpUrl));
                // The routed click is marked handled only when Process.Start returned without
                // throwing.
                e.Handled = true;
            }
            catch (Exception err)
            {
                Logger.Log.Error("Failed to the open help URL. Error: " + err.Message);
            }

            // The main page is reached through this page's NavigationService, unlike the back
            // button, which uses MainWindow.GoBack.
            Uri u = new Uri("/Pages/MainPage.xaml", UriKind.Relative);
            NavigationService.Navigate(u);
        }

        private void HelpBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            HelpBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            HelpBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            HelpIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void HelpBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            HelpBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            HelpBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            HelpIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// The feedback button's Click goes here (connection id 12), even though the field behind
        /// it is named FeedbackBtn.
        /// </summary>
        private void SendFeedbackClick(object sender, RoutedEventArgs e)
        {
            Uri u = new Uri("/Pages/FeedbackPage.xaml", UriKind.Relative);
            NavigationService.Navigate(u);
        }

        private void ProxyBtnClick(object sender, RoutedEventArgs e)
        {
            Uri u = new Uri("/Pages/ProxyPage.xaml", UriKind.Relative);
            NavigationService.Navigate(u);
        }

        private void SendFeedBackBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            FeedbackBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            FeedbackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            FeedbackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void SendFeedBackBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            FeedbackBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            FeedbackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            FeedbackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// Returns through MainWindow's static GoBack, the same call the admin actions use after
        /// signing in or out.
        /// </summary>
        private void BackBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }

        /// <summary>
        /// The back button changes only foreground colours on hover; its background is left as set
        /// in markup.
        /// </summary>
        private void BackBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            BackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            BackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void BackBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            BackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            BackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// Hover on the switch changes only its foreground, not its background.
        /// </summary>
        private void UserInteractionMonitoringToggleButtonMouseEnter(object sender, RoutedEventArgs e)
        {
            UserInteractionMonitoringToggleButton.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void UserInteractionMonitoringToggleButtonMouseLeave(object sender, RoutedEventArgs e)
        {
            UserInteractionMonitoringToggleButton.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// Runs after the switch has already changed, so IsChecked holds the state the user asked
        /// for. The configuration is updated only when the service reports success. On failure the
        /// switch goes back to the stored setting.
        /// </summary>
        private void UserInteractionMonitoringToggleButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (UserInteractionMonitoringToggleButton.IsChecked == true)
                {
                    // Enabling passes the string "30000" to the service. Global.Config is changed
                    // only when the reply's success flag is true.
                    if (GrpcClients.ServiceManagerGrpcApi.EnableUserInteractionMonitoring("30000").success)
                    {
                        Global.Config.UserInteractionMonitoringSettings.Status = Service.Configuration.Config.UserInteractionMonitoringStastus.Enabled;
                        Logger.Log.Info("User interaction monitoring enabled.");
                    }
                    else
                    {
                        // A false success flag does not throw, so the catch below does not run.
                        // The user is asked to retry, and the service restart starts on a
                        // thread-pool task without being awaited.
                        MessageBox.Show("Failed to enable user interaction monitoring.\nTry again in a few seconds.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Logger.Log.Error("gRPC failed. Restarting the service.");
                        Task.Run(() => Utilities.Utils.RestartService());
                    }
                }
                else
                {
                    // Disabling takes no argument and follows the same rule: the config changes
                    // only on a successful reply.
                    if (GrpcClients.ServiceManagerGrpcApi.DisableUserInteractionMonitoring().success)
                    {
                        Global.Config.UserInteractionMonitoringSettings.Status = Service.Configuration.Config.UserInteractionMonitoringStastus.Disabled;
                        Logger.Log.Info("User interaction monitoring disabled.");
                    }
                    else
                    {
                        MessageBox.Show("Failed to disable user interaction monitoring.\nTry again in a few seconds.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Logger.Log.Error("gRPC failed. Restarting the service.");
                        Task.Run(() => Utilities.Utils.RestartService());
                    }
                }
            }
            catch (Exception ex)
            {
                // The service refused or did not answer: the switch goes back to the stored setting.
                Logger.Log.Error("Failed to change user interaction monitoring. Error: " + ex.Message);
                // Global.Config changes in this handler only after a successful reply, so this
                // restores the last value the service confirmed. Only Enabled counts as on here.
                UserInteractionMonitoringToggleButton.IsChecked = Global.Config.UserInteractionMonitoringSettings.Status == Service.Configuration.Config.UserInteractionMonitoringStastus.Enabled;
                MessageBox.Show("Failed to change user interaction monitoring.\nTry again in a few seconds.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion




        /// <summary>
        /// Control references filled in by Connect while LoadComponent processes the page markup.
        /// All of them are null until InitializeComponent has run.
        /// </summary>
        internal ImageAwesome SignInIcon;
        internal ImageAwesome SignOutIcon;
        internal TextBlock AdminBtn;
        internal ImageAwesome UserInteractionMonitoringIcon;
        internal TextBlock ToggleTxtLine1;
        internal ImageAwesome Info;
        /// <summary>
        /// The switch's IsChecked both shows the monitoring state and carries the user's request.
        /// PageLoaded sets it, and the click handler reads it and may reset it.
        /// </summary>
        internal CSharpControls.Wpf.ToggleSwitch UserInteractionMonitoringToggleButton;
        internal Button ProxyBtn;
        internal ImageAwesome ProxyIcon;
        internal Button FeedbackBtn;
        internal ImageAwesome FeedbackIcon;
        internal TextBlock SendFeedback;
        internal ImageAwesome AboutIcon;
        internal TextBlock AboutBtn;
        internal Button HelpBtn;
        internal ImageAwesome HelpIcon;
        internal TextBlock Help;
        internal Button BackBtn;
        internal ImageAwesome BackIcon;
        internal TextBlock BackBtnText;
        /// <summary>
        /// Becomes true on the first InitializeComponent call, so the markup is loaded at most once
        /// per page instance.
        /// </summary>
        private bool _contentLoaded;

        /// <summary>
        /// LoadComponent builds the controls from the page resource and calls Connect for each
        /// element that has a connection id. The constructor relies on this finishing before
        /// UpdateLoginText runs.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Uri resourceLocator = new Uri("/Pairing Tool;component/pages/settingspage.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// Maps each connection id from the markup to a field, to event handlers, or to both. Ids
        /// 1, 2 and 15 only attach handlers, so the page itself, the admin button and the about
        /// button have no field of their own.
        /// </summary>
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((SettingsPage)target).Loaded += new RoutedEventHandler(PageLoaded);
                    return;
                // The admin click and hover handlers are attached to this button, but the text
                // they change is the AdminBtn TextBlock (id 5) and the two icons.
                case 2:
                    ((Button)target).Click += new RoutedEventHandler(AdminBtnClick);
                    ((Button)target).MouseEnter += new System.Windows.Input.MouseEventHandler(AdminBtnMouseEnter);
                    ((Button)target).MouseLeave += new System.Windows.Input.MouseEventHandler(AdminBtnMouseLeave);
                    return;
                case 3:
                    SignInIcon = (ImageAwesome)target;
                    return;
                case 4:
                    SignOutIcon = (ImageAwesome)target;
                    return;
                case 5:
                    AdminBtn = (TextBlock)target;
                    return;
                case 6:
                    UserInteractionMonitoringIcon = (ImageAwesome)target;
                    return;
                case 7:
                    ToggleTxtLine1 = (TextBlock)target;
                    return;
                case 8:
                    Info = (ImageAwesome)target;
                    return;
                case 9:
                    // The switch gets both a field and handlers. Only Click is wired, so a service
                    // call follows from a click, not from any other change to IsChecked.
                    UserInteractionMonitoringToggleButton = (CSharpControls.Wpf.ToggleSwitch)target;
                    UserInteractionMonitoringToggleButton.Click += new RoutedEventHandler(UserInteractionMonitoringToggleButtonClick);
                    UserInteractionMonitoringToggleButton.MouseEnter += new System.Windows.Input.MouseEventHandler(UserInteractionMonitoringToggleButtonMouseEnter);
                    UserInteractionMonitoringToggleButton.MouseLeave += new System.Windows.Input.MouseEventHandler(UserInteractionMonitoringToggleButtonMouseLeave);
                    return;
                case 10:
                    ProxyBtn = (Button)target;
                    ProxyBtn.Click += new RoutedEventHandler(ProxyBtnClick);
                    ProxyBtn.MouseEnter += new System.Windows.Input.MouseEventHandler(ProxyBtnMouseEnter);
                    ProxyBtn.MouseLeave += new System.Windows.Input.MouseEventHandler(ProxyBtnMouseLeave);
                    return;
                case 11:
                    ProxyIcon = (ImageAwesome)target;
                    return;
                case 12:
                    FeedbackBtn = (Button)target;
                    FeedbackBtn.Click += new RoutedEventHandler(SendFeedbackClick);
                    FeedbackBtn.MouseEnter += new System.Windows.Input.MouseEventHandler(SendFeedBackBtnMouseEnter);
                    FeedbackBtn.MouseLeave += new System.Windows.Input.MouseEventHandler(SendFeedBackBtnMouseLeave);
                    return;
                case 13:
                    FeedbackIcon = (ImageAwesome)target;
                    return;
                case 14:
                    SendFeedback = (TextBlock)target;
                    return;
                // AboutBtn (id 17) is a TextBlock inside this button, so the about hover handlers
                // restyle that text and AboutIcon, not the button that raised the event.
                case 15:
                    ((Button)target).Click += new RoutedEventHandler(AboutBtnClick);
                    ((Button)target).MouseEnter += new System.Windows.Input.MouseEventHandler(AboutBtnMouseEnter);
                    ((Button)target).MouseLeave += new System.Windows.Input.MouseEventHandler(AboutBtnMouseLeave);
                    return;
                case 16:
                    AboutIcon = (ImageAwesome)target;
                    return;
                case 17:
                    AboutBtn = (TextBlock)target;
                    return;
                case 18:
                    HelpBtn = (Button)target;
                    HelpBtn.Click += new RoutedEventHandler(HelpBtnClick);
                    HelpBtn.MouseEnter += new System.Windows.Input.MouseEventHandler(HelpBtnMouseEnter);
                    HelpBtn.MouseLeave += new System.Windows.Input.MouseEventHandler(HelpBtnMouseLeave);
                    return;
                case 19:
                    HelpIcon = (ImageAwesome)target;
                    return;
                case 20:
                    Help = (TextBlock)target;
                    return;
                // The back button is stored in a field because its hover handlers restyle BackBtn
                // itself along with BackIcon.
                case 21:
                    BackBtn = (Button)target;
                    BackBtn.Click += new RoutedEventHandler(BackBtnClick);
                    BackBtn.MouseEnter += new System.Windows.Input.MouseEventHandler(BackBtnMouseEnter);
                    BackBtn.MouseLeave += new System.Windows.Input.MouseEventHandler(BackBtnMouseLeave);
                    return;
                case 22:
                    BackIcon = (ImageAwesome)target;
                    return;
                case 23:
                    BackBtnText = (TextBlock)target;
                    return;
            }
            _contentLoaded = true;
        }
    }
}
