/*
 * Keeps the pairing tool's shared state in static members and drives its startup and background
 * work. Init loads the configuration from the service, picks disabled, OBR or normal mode, checks
 * the paired device against the server API and starts a one-second timer that keeps checking it.
 * Status and CheckingForUpdate raise static events on each assignment so pages can refresh. Login
 * and Logout switch OBR mode through the gRPC service and restart the service when that fails.
 * Init(true) must run first, because it creates the timer that later Init calls,
 * StartMonitoringPairedDevice and StopMonitoringPairedDevice stop and start, while update checks
 * go through Updater, guarded by the Downloading flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Service.Configuration;
using Logger;
using PairingToolGuiClient.Utilities;
using ServiceManagerGRPC;
using GrpcClients;
using PairingToolGuiClient.UpdateManager;
using Config = Service.Configuration.Config;
using System.Timers;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Net.NetworkInformation;
using Utils = Service.Utilities.Utils;
using Device = ServiceManagerGRPC.Device;
using ServerApi;
using PairingToolGuiClient.Properties;
using System.IO.Pipes;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace PairingToolGuiClient
{
    public static class Global
    {
        public const string ServiceName = "DaldaBexPairingToolService";
        public static EventHandler PairedDeviceChangedEventHandler;
        public static EventHandler ApplicationStatusChangedEventHandler;
        public static EventHandler UpdateCheckingStatusEventHandler;

        /// <summary>
        /// When true, a non-forced Init skips the normal-mode device check and timer restart; only
        /// forceCheckPairedDevice overrides it.
        /// </summary>
        public static bool NewWindowOpened = false;
        /// <summary>
        /// Set while Update runs; CheckForUpdates returns at once while it is true, so a second
        /// update check cannot start during a download.
        /// </summary>
        public static bool Downloading = false;
        private static bool _checkingForUpdate = false;

        /// <summary>
        /// Every assignment, even of the same value, invokes UpdateCheckingStatusEventHandler with
        /// null sender and null arguments on the assigning thread.
        /// </summary>
        public static bool CheckingForUpdate
        {
            get
            {
                return _checkingForUpdate;
            }
            set
            {
                _checkingForUpdate = value;
                UpdateCheckingStatusEventHandler?.Invoke(null, null);
            }
        }


        private static ApplicationStatus _status;
        /// <summary>
        /// Same pattern: each set raises ApplicationStatusChangedEventHandler, which Update relies
        /// on when it assigns Status to itself.
        /// </summary>
        public static ApplicationStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                ApplicationStatusChangedEventHandler?.Invoke(null, null);
            }
        }
        private static Config _config = new();
        private static string _loggedInUserName = null;
        /// <summary>
        /// Created only by Init(true); its Elapsed handler runs on a thread-pool thread every 1000
        /// ms until stopped.
        /// </summary>
        private static System.Timers.Timer _pairedDeviceMonitoringTimer;
        /// <summary>
        /// Built lazily from Config.Token by the device checks and shared between Init and the
        /// timer handler; the token-wait task in Init sets it back to null.
        /// </summary>
        private static ServerApi.Api _api;
        /// <summary>
        /// Counts failed device checks since the last Init(true); after more than five, Init asks
        /// the user to restart the service.
        /// </summary>
        private static int _pairedDeviceCheckingAttemptOnStartup = 0;

        public static string UserName
        {
            get
            {
                return _loggedInUserName;
            }
            set
            {
                _loggedInUserName = value;
            }
        }

        public static Config Config
        {
            get
            {
                return _config;
            }

            set
            {
                _config = value;
            }
        }

        /// <summary>
        /// Asks the service to enable OBR for the user; on success it stores the user name in
        /// Config.OBR and switches Status to ObrReady. An unsuccessful reply is turned into an
        /// exception so it takes the same path as a failed call: log, error box, service restart.
        /// UserName is set before the call and stays set even when enabling fails.
        /// </summary>
        public static void Login(string accessToken, string refreshToken, string username)
        {
            try {
                UserName = username;
                if (GrpcClients.ServiceManagerGrpcApi.EnableOBR(accessToken, username).success)
                {
                    Config.OBR = new Config.OnBehalfeRegisteration()
                    {
                        UserName = username
                    };
                    Status = ApplicationStatus.ObrReady;
                    Log.Info("OBR Enabled.");
                }
                else
                {
                    throw new Exception("gRPC failed!");
                }
            }
            catch (Exception ex)
            {
                Log.Info("Failed to enabled OBR. Error " + ex.Message);
                MessageBox.Show("Failed to enable OBR!" + "\n" +
                    "Please try again in a few seconds.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                Utilities.Utils.RestartService();
            }
        }
        /// <summary>
        /// On success clears Config.OBR and returns to Active, except that a Deactive status
        /// (driver disabled) is kept. Failures are handled as in Login.
        /// </summary>
        public static void Logout()
        {
            try
            {
                if (GrpcClients.ServiceManagerGrpcApi.DisableOBR().success)
                {
                    Config.OBR = null;
                    if(Status != ApplicationStatus.Deactive)
                    {
                        Status = ApplicationStatus.Active;
                    }
                    Log.Info("OBR Disabled.");
                }
                else
                {
                    throw new Exception("gRPC failed!");
                }
            }
            catch (Exception ex)
            {
                Log.Info("Failed to disabled OBR. Error " + ex.Message);
                MessageBox.Show("Failed to disable OBR!" + "\n" +
                    "Please try again in a few seconds.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                Utilities.Utils.RestartService();
            }
        }

        /// <summary>
        /// Called with initialInit true once at startup and later without it to reload and
        /// re-check; the timer is created only in the first case.
        /// </summary>
        public static void Init(bool initialInit = false, bool forceCheckPairedDevice = false)
        {
            if (initialInit)
            {
                _pairedDeviceMonitoringTimer = new System.Timers.Timer();
                _pairedDeviceMonitoringTimer.Elapsed += PairedDeviceMonitoringTimerHandler;
                _pairedDeviceMonitoringTimer.Interval = 1000;
                _pairedDeviceCheckingAttemptOnStartup = 0;
                Log.Info("Global objects initialized.");
            }

            // When the service is stopped and the user declines to start it, the configuration is
            // read locally with Config.Load; otherwise UpdateGlobalConfigs refreshes it from the
            // service.
            if (Utilities.Utils.IsServiceRunning() == false)
            {
                var result = MessageBox.Show("DaldaBex Pairing Tool service is not running. Do you want to start it now?",
                "DaldaBex Pairing Tool", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                if(result == MessageBoxResult.Yes)
                {
                    Utilities.Utils.StartService();
                }
                else
                {
                    Config = Config.Load();
                }
            }
            else
            {
                Utilities.Utils.UpdateGlobalConfigs();
            }
            // A null configuration leaves nothing to run on, so the user can either restart the
            // service and this application, or close every instance.
            if(Config == null)
            {
                Thread.Sleep(3000);
                Log.Error("Can't load the configurations!");
                var result = MessageBox.Show("Failed to load the configurations!" + "\n" + "Click OK to restart the DaldaBex Pairing Tool service.",
                    "DaldaBex Pairing Tool", MessageBoxButton.OKCancel, MessageBoxImage.Hand);
                if (result == MessageBoxResult.OK)
                {
                    Utilities.Utils.RestartService();
                    Thread.Sleep(3000);
                    RestartApplication();
                }
                else
                {
                    CloseApplication();
                }
            }
            else if (string.IsNullOrEmpty(Config.Token))
            {
                // Without a token the server API cannot be used, so a background task polls the
                // service once per second, ignoring errors, until a token arrives.
                Task.Run(() =>
                {
                    while (string.IsNullOrEmpty(Config.Token))
                    {
                        Thread.Sleep(1000);
                        try
                        {
                            Utilities.Utils.UpdateGlobalConfigs();
                        }
                        catch
                        {

                        }
                    }
                    // An Api made while the token was empty is dropped, so the next one has it.
                    _api = null;
                });
            }
            Log.Info("Configs loaded.");

            // Each call to Init starts another pipe listener task.
            StartWaitingForPanelToTriggerObr();

            // In disabled mode no device check runs and the timer is not started; updates are
            // checked only on the initial call.
            if (Config.DriverStatus.Equals(Config.DriverStatusType.Disabled))
            {
                Status = ApplicationStatus.Deactive;
                if (initialInit)
                {
                    Log.Info("Running in disabled mode.");
                    CheckForUpdates(true);
                }
                return;
            }

            // A saved OBR registration takes priority over device checks, so the timer is not
            // started in OBR mode.
            if (Config.OBR != null)
            {
                UserName = Config.OBR.UserName;
                Status = ApplicationStatus.ObrReady;
                Log.Info("Running in OBR mode.");
            }
            else if (!NewWindowOpened || forceCheckPairedDevice)
            {
                Log.Info("Running in normal mode.");
                // With no paired device the pairing page opens only when online; the timer is
                // still restarted below.
                if (Config.PairedDevice == null)
                {
                    Log.Info("No device is paired. Going to the pairing page...");
                    if (Utils.IsConnectedToInternet())
                    {
                        MainWindow.GoToPage("/Pages/PairingPage.xaml");
                    }
                }
                else if (Utils.IsConnectedToInternet())
                {
                    // Disabling is kept so an in-progress disable is not masked by the checking
                    // status.
                    if (Status != ApplicationStatus.Disabling)
                    {
                        Status = ApplicationStatus.CheckingThePairedDevice;
                    }
                    try
                    {
                        if (_api == null)
                        {
                            _api = new Api("https://api.pairing-service.example/v2", Config.Token, false, Utils.GetProxy());
                        }

                        Log.Info("A paied device found. Checking if the device is still paired...");
                        // A device the server no longer reports as paired is cleared locally and
                        // in the service, where the string "null" is sent as the device ID.
                        if (!_api.IsDevicePaired(Config.PairedDevice.DeviceID))
                        {
                            Config.PairedDevice = null;
                            ServiceManagerGrpcApi.UpdateDeviceInfo(new Device { DeviceID = "null" });
                            Log.Info("Device was not paired. Going to the pairing page...");
                            MainWindow.GoToPage("/Pages/PairingPage.xaml");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Each failure waits one second and retries by calling Init again without
                        // initial setup; for example, failures one to five retry silently and the
                        // sixth shows the restart prompt.
                        Log.Error("Failed to check the device status!" + "\n" + "Error: " + ex.Message);
                        Thread.Sleep(1000);
                        _pairedDeviceCheckingAttemptOnStartup++;

                        if(_pairedDeviceCheckingAttemptOnStartup > 5)
                        {
                            var result = MessageBox.Show("Failed to check the paired device status!" + "\n"
                                            + "Check your internet connection, then click OK to restart the DaldaBex Pairing Tool service.",
                                           "DaldaBex Pairing Tool", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                            if (result == MessageBoxResult.OK)
                            {
                                Utilities.Utils.RestartService();
                                Thread.Sleep(3000);
                                RestartApplication();
                            }
                            else
                            {
                                CloseApplication();
                            }
                        }
                        Init(false, false);
                    }
                }
                else
                {
                    MessageBox.Show("You are not connected to the internet." + "\n" +
                        "Paired device information might not be up to date.",
                        "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                // Stop before Start restarts the interval, so the first timer check comes a full
                // second after this one.
                _pairedDeviceMonitoringTimer.Stop();
                _pairedDeviceMonitoringTimer.Start();

                // Replaces CheckingThePairedDevice once the check is done, unless the driver is
                // disabled or being disabled.
                if (Status != ApplicationStatus.Deactive && Status != ApplicationStatus.Disabling)
                {
                    Status = ApplicationStatus.Active;
                }
            }

            if (initialInit)
            {
                CheckForUpdates(true);
            }
        }
        /// <summary>
        /// Wraps any failure in a new plain Exception carrying only the message, so callers see
        /// neither the original type nor its stack trace.
        /// </summary>
        public static void EnableDriver()
        {
            try
            {
                Utilities.Utils.EnableDriver();
                Log.Info("Driver enabled.");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Same wrapping as EnableDriver.
        /// </summary>
        public static void DisableDriver()
        {
            try
            {
                Utilities.Utils.DisableDriver();
                Log.Info("Driver disabled.");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Remembers the status to restore afterwards and sets Downloading so no other update check
        /// starts meanwhile.
        /// </summary>
        private static void Update()
        {
            var status = Status;
            Status = ApplicationStatus.Downloading;
            Downloading = true;
            Log.Info("Downloading new version...");
            bool downloaded = false;
            try
            {
                Updater.Download();
                downloaded = true;
                Log.Info("New version downloaded.");

            }
            catch (Exception ex)
            {
                Log.Error("Failed to download the new version. Error: " + ex.Message);
                MessageBox.Show("Failed to download the new version." +
                    "\n" + "Please check your internet connection and try again in a few minutes.",
                    "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                Utilities.Utils.UpdateGlobalConfigs();
            }
            try
            {
                // Without a downloaded installer there is nothing to run.
                if (downloaded)
                {
                    Log.Info("Running the installer...");
                    Updater.Install();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to run the new version installer. Error: " + ex.Message);
                MessageBox.Show("Failed to install the new version." +
                    "\n" + "Please try again in a few minutes.",
                    "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            Downloading = false;
            // The saved status comes back only if nothing changed Status during the update;
            // otherwise assigning Status to itself re-raises the changed event so listeners show
            // the current value.
            if(Status == ApplicationStatus.Downloading)
            {
                Status = status;
            }
            else
            {
                Status = Status;
            }
        }
        /// <summary>
        /// backGround true hides the "up to date" and error boxes, for checks the user did not
        /// request; the update prompt is shown either way.
        /// </summary>
        public static void CheckForUpdates(bool backGround)
        {
            if (Downloading == true)
            {
                return;
            }
            Log.Info("Checking for updates...");
            try
            {
                CheckingForUpdate = true;
                if (Updater.HasNewer())
                {
                    var answer = MessageBox.Show("A new version is available. Do you want to download and install it?",
                        "DaldaBex Pairing Tool", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                    if (answer.Equals(MessageBoxResult.Yes))
                    {
                        Update();
                    }
                }
                else
                {
                    if (backGround == false)
                    {
                        MessageBox.Show(Resources.UpdatedStr,
                            "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error while checking for updates: {e}");
                if (backGround == false)
                {
                    MessageBox.Show("Something went wrong. Please check your network connection and try again.",
                        "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                // After a failed check the window steps back a page, whether or not the check ran
                // in the background.
                MainWindow.GoBack();
            }
            // Reached on success and after a handled error, clearing the flag and raising its
            // event again.
            CheckingForUpdate = false;
        }

        /// <summary>
        /// Listens once on the named pipe "PairingToolTemporaryNamedPipe" in the background: the
        /// first client to connect sends one line, and the line "Exit" shuts the application down
        /// through the UI dispatcher, since Shutdown has to run on the UI thread. Any other line
        /// ends the task without action.
        /// </summary>
        public static void StartWaitingForPanelToTriggerObr()
        {
            Task.Run(() =>
            {
                using NamedPipeServerStream pipeServer = new NamedPipeServerStream("PairingToolTemporaryNamedPipe", PipeDirection.In);
                pipeServer.WaitForConnection();
                using StreamReader sr = new StreamReader(pipeServer);
                string message = sr.ReadLine();
                if (message == "Exit")
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Application.Current.Shutdown();
                    });
                }
            });
            Log.Info("A task started for waiting for Panel to trigger OBR.");
        }
        /// <summary>
        /// Runs on each timer tick; it is skipped while the driver is disabled or being disabled,
        /// and when offline or no device is paired. If the server reports no last paired device,
        /// the pairing is cleared locally and in the service and the pairing page opens; errors are
        /// only logged so the next tick tries again.
        /// </summary>
        private static void PairedDeviceMonitoringTimerHandler(object source, ElapsedEventArgs e)
        {
            if(Global.Status == ApplicationStatus.Deactive || Global.Status == ApplicationStatus.Disabling)
            {
                return;
            }
            if (Utils.IsConnectedToInternet() && Config.PairedDevice != null)
            {
                try
                {
                    if (_api == null)
                    {
                        _api = new Api("https://api.pairing-service.example/v2", Config.Token, false, Utils.GetProxy());
                    }
                    if (!_api.GetLastPairedDevice().HasValue)
                    {
                        Config.PairedDevice = null;
                        ServiceManagerGrpcApi.UpdateDeviceInfo(new Device { DeviceID = "null" });
                        MainWindow.GoToPage("/Pages/PairingPage.xaml");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to check the device status. Error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Lists the running instances before starting the new one, so the new process is not among
        /// those closed; each listed instance, this one included, gets three seconds to close its
        /// main window before it is killed.
        /// </summary>
        private static void RestartApplication()
        {
            Log.Info("Restaring the application...");
            var allProcesses = Process.GetProcessesByName(Assembly.GetEntryAssembly().GetName().Name);
            Process.Start(Process.GetCurrentProcess().MainModule.FileName);
            foreach (var process in allProcesses)
            {
                process.CloseMainWindow();
                if (!process.WaitForExit(3000))
                {
                    process.Kill();
                }
            }
        }
        /// <summary>
        /// Closes every instance named after the entry assembly, this one included, killing any
        /// that has not exited within three seconds.
        /// </summary>
        private static void CloseApplication()
        {
            var allProcesses = Process.GetProcessesByName(Assembly.GetEntryAssembly().GetName().Name);
            foreach (var process in allProcesses)
            {
                process.CloseMainWindow();
                if (!process.WaitForExit(3000))
                {
                    process.Kill();
                }
            }
        }
        public static void StopMonitoringPairedDevice()
        {
            _pairedDeviceMonitoringTimer.Stop();
            Log.Info("Stopped monitoring the paired device.");
        }
        /// <summary>
        /// Stop then Start resets the interval, so the next check comes a full second after this
        /// call.
        /// </summary>
        public static void StartMonitoringPairedDevice()
        {
            _pairedDeviceMonitoringTimer.Stop();
            _pairedDeviceMonitoringTimer.Start();
            Log.Info("Started monitoring the paired device.");
        }
    }
}
