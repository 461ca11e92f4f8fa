/*
 * Runs the service through static state. Init builds the driver, the gRPC endpoint, a WMI
 * power-event watcher, the loaded configuration and the smartphone security key. Start then serves
 * gRPC and blocks in MainLoop, so Init must run first. Requests flow from the driver through
 * ReadDriver, which assembles complete CtapHid messages for the security key, and replies return
 * through ResponseReady and WriteToDriver. A mutex keeps writes and reconnects apart, while power
 * events flip static flags that make MainLoop re-enable the driver and rebuild the connections.
 */
using System;
using System.Management;
using System.Threading;

using Config = Service.Configuration.Config;
using Fido.CTAP;
using LanraLix;
using ServerApi;
using Service.Utilities;
using Service.SecurityKeys;
using Fido;

namespace Service.ServiceManager
{
    public static class Service
    {
        private static GrpcService _rpcService;
        private static DriverApi _driver;
        /// <summary>
        /// Serialises WriteToDriver and ReconnectPipe, so a reconnect cannot fall between the
        /// packets of one message.
        /// </summary>
        private static Mutex _driverIOMutex;
        /// <summary>
        /// Cleared while a power event disables the driver, so read and write failures in that
        /// window are dropped instead of triggering a reconnect.
        /// </summary>
        private static bool _driverReconnectingAllowed = true;
        /// <summary>
        /// When false, ReadDriver still reads whole messages from the driver but discards them.
        /// </summary>
        private static bool _processingDriverDataAllowed = true;
        private static ManagementEventWatcher _powerManagementWatcher;
        /// <summary>
        /// Set by PowerEventArrived and cleared by MainLoop once it has rebuilt the connections.
        /// </summary>
        private static bool _waitingForSocket;
        private static SmartphoneFidoSecurityKey _smartphoneSecurityKey;

        public static DriverApi Driver
        {
            get
            {
                return _driver;
            }
        }

        public static Config GlobalConfig;

        public static void Init()
        {
            _driver = new DriverApi();
            
            // The driver starts disabled and is enabled at the end of Init only if the stored
            // status is Enabled.
            _driver.Disable();
            _driverIOMutex = new Mutex(false);
            _driverReconnectingAllowed = true;
            _processingDriverDataAllowed = true;
            _rpcService = new GrpcService(Constants.GrpcPort);

            // PowerEventArrived runs on the watcher's thread, not on the thread running MainLoop.
            _powerManagementWatcher = new ManagementEventWatcher(new WqlEventQuery("Win32_PowerManagementEvent"));
            _powerManagementWatcher.EventArrived += new EventArrivedEventHandler(PowerEventArrived);
            _powerManagementWatcher.Start();

            Logger.Log.Info("Loading configs...");
            GlobalConfig = Config.Load();
            // When Utils.IsConfigValid rejects the loaded values, InitConfig requests a new AppID
            // and Token from the server.
            if (!Utils.IsConfigValid(GlobalConfig))
            {
                Logger.Log.Warn("Empty or invalid config found. Regenerating the configs...");
                InitConfig();
            }
            else
            {
                Logger.Log.Info("Configs loaded successfully.");
            }

            // Files written without DriverStatus load it as null; here it is defaulted to Enabled
            // and saved at once.
            if (GlobalConfig.DriverStatus == null)
            {
                GlobalConfig.DriverStatus = Config.DriverStatusType.Enabled;
                GlobalConfig.Save();
            }

            if (GlobalConfig.UserInteractionMonitoringSettings == null)
            {
                // Monitoring starts off with an idle limit of 30000. The gRPC monitoring handlers
                // and GetConfig depend on this section existing.
                GlobalConfig.UserInteractionMonitoringSettings = new Config.UserInteractionMonitoring
                {
                    Status = Config.UserInteractionMonitoringStastus.Disabled,
                    MaxAllowedUserIdleTime = 30000
                };
                GlobalConfig.Save();
            }

            // Captured before the security key is built, so the driver is restored to its stored
            // state whether that step succeeds or fails.
            bool wasDriverEnabled = false;
            if (GlobalConfig.DriverStatus == Config.DriverStatusType.Enabled)
            {
                wasDriverEnabled = true;
            }
            Logger.Log.Debug(String.Format("{0}", GlobalConfig));

            Logger.Log.Info("Starting DaldaBex Pairing Tool service...");
            try
            {
                _smartphoneSecurityKey = new SmartphoneFidoSecurityKey();
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message);
                if (wasDriverEnabled)
                {
                    _driver.Enable();
                }
                // The underlying error is logged above. This generic exception aborts start-up
                // after the driver has been put back.
                throw new Exception("DaldaBex Pairing Tool service failed to start!");
            }
            
            if (wasDriverEnabled)
            {
                _driver.Enable();
            }
        }

        public static void ResponseReady(CtapHid response)
        {
            WriteToDriver(response);
        }

        public static void Start()
        {
            _rpcService.Start();
            MainLoop();
        }

        private static void InitConfig()
        {
            Logger.Log.Info("Requesting new Token and AppID");
            // A stored development address takes the place of the built-in server address.
            string serverAddress = GlobalConfig.Dev == null ? "https://server.pairing.example/v2" : GlobalConfig.Dev.ServerAddress;
            Api api = new Api(serverAddress, "", false, Utils.GetProxy(), null);
            // Network or server errors are not caught here and propagate out of Init.
            InitResponse response = api.InitRequest(Utils.GetApplicationVersion());
            Logger.Log.Debug(String.Format("Received new token: {0}", response));
            GlobalConfig.AppID = response.AppID;
            GlobalConfig.Token = response.Token;
            GlobalConfig.Save();
            
            Logger.Log.Info("New configs saved.");
        }

        private static void ReadDriver()
        {
            try
            {
                // Reads fixed-size packets. The first starts a CtapHid message, and further
                // packets are appended until CtapHidUtils reports it complete, so a message split
                // over several packets reaches the key whole.
                byte[] firstPacket = _driver.ReadBytes(CtapHid.PacketSize);
                var fidoPacket = new CtapHid(firstPacket);

                while (!CtapHidUtils.IsPacketReceivedCompletely(fidoPacket))
                {   
                    byte[] nextPacket = _driver.ReadBytes(CtapHid.PacketSize);
                    fidoPacket.Append(nextPacket);
                }

                // The full message has already been read when processing is off, so none of its
                // packets remain for the next read.
                if (_processingDriverDataAllowed)
                {
                    Logger.Log.Info(String.Format("Packet from driver: {0}", fidoPacket.ToString()));
                    _smartphoneSecurityKey.OnFidoRequestReceived(fidoPacket);
               }
               
            }
            catch (Exception e)
            {
                // With reconnecting off, the failure is swallowed and MainLoop simply calls
                // ReadDriver again.
                if (_driverReconnectingAllowed)
                {
                    Logger.Log.Error(String.Format("Failed to read the driver. Error: {0}", e.ToString()));
                    ReconnectPipe();
                }
            }
        }



        private static void WriteToDriver(CtapHid response)
        {
            _driverIOMutex.WaitOne();
            try
            {
                // Keep-alive replies are written like any other but are not logged.
                if (!CtapHidUtils.IsKeepAlivePacket(response))
                {
                    Logger.Log.Info(String.Format("Packet to driver: {0}", response.ToString()));
                }

                // ToPackets splits the message into driver packets. All of them are written while
                // the mutex is held, so no other write or reconnect can land between them.
                byte[][] packets = response.ToPackets();
                foreach (byte[] packet in packets)
                {   
                    _driver.WriteBytes(packet);
                }
            }
            catch (Exception e)
            {
                // ReconnectPipe runs while this thread still owns the mutex. A Mutex can be
                // re-acquired by its owner, so its WaitOne returns at once and its ReleaseMutex
                // undoes only that extra hold.
                if (_driverReconnectingAllowed)
                {
                    Logger.Log.Error(String.Format("Failed to write to the driver. Error: {0}", e.ToString()));
                    ReconnectPipe();
                }
            }
            finally
            {
                _driverIOMutex.ReleaseMutex();
            }
        }

        private static void ReconnectPipe()
        {
            _driverIOMutex.WaitOne();
            try
            {
                Logger.Log.Info("Reconnecting to the driver...");
                // A failed reconnect is only logged, and the calling read or write returns
                // normally.
                _driver.Reconnect();
            }
            catch (Exception e)
            {
                Logger.Log.Error("Failed reconnect to the sriver. Error " + e.Message);
            }
            finally
            {
                _driverIOMutex.ReleaseMutex();
            }
        }

        private static void PowerEventArrived(object sender, EventArrivedEventArgs e)
        {
            // The event carries an integer EventType. Only 7 and 4 are acted on; other values are
            // just logged.
            int EventId = Convert.ToInt32(e.NewEvent.Properties["EventType"].Value);
            Logger.Log.Info(String.Format("System power event called. Event type number: {0}", EventId));

           

            // _waitingForSocket is set below even when disabling fails, so MainLoop still rebuilds
            // the connections on its next pass.
            if (EventId == 7)
            {
                //disable driver and wait until the socket has been created again
                try
                {
                    // Only an enabled driver is disabled, and only then are the flags cleared.
                    if (_driver.IsEnable())
                    {
                        _driverReconnectingAllowed = false;
                        _processingDriverDataAllowed = false;
                        _driver.Disable();
                        Logger.Log.Info("Driver disabled.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn("Failed to disable driver. Service won't repair the socket connection. Exception: " + ex.Message);
                    _driverReconnectingAllowed = true;
                    _processingDriverDataAllowed = true;
                }
                _waitingForSocket = true;
              
            }


            // Unlike the case above, the driver is disabled without checking IsEnable and no
            // rebuild is scheduled. The flags stay cleared until MainLoop handles a later
            // _waitingForSocket.
            if (EventId == 4)
            {
                //disable driver
                try
                {   
                    _driverReconnectingAllowed = false;
                    _processingDriverDataAllowed = false;
                    _driver.Disable();
                    Logger.Log.Info("Driver disabled.");
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn("Failed to disable driver. Error: " + ex.Message);
                    // On failure the flags are put back, so normal reads and reconnects continue.
                    _driverReconnectingAllowed = true;
                    _processingDriverDataAllowed = true;
                }
            }
        }

        private static void MainLoop()
        {
            // Connects once before the loop; after a power-triggered disable, the loop connects
            // again itself.
            _driver.Connect();
            Logger.Log.Info("DaldaBex Pairing Tool service started.");
            while (true) {
                // Checked only between ReadDriver calls, so a read in progress finishes or fails
                // before the rebuild starts.
                if (_waitingForSocket)
                {
                    // The key's socket is rebuilt first, then the driver is enabled and connected,
                    // and only after that are the flags restored so reads are processed again.
                    _smartphoneSecurityKey.ReconnectSocket();
                    _driver.Enable();
                    Logger.Log.Info("Driver enabled.");
                    _driver.Connect();
                    _waitingForSocket = false;
                    _driverReconnectingAllowed = true;
                    _processingDriverDataAllowed = true;
                }
                else
                {
                    ReadDriver();
                }
            }

        }
    }

}
