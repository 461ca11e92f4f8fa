using System;
using System.ServiceProcess;
using GrpcClients;
using Logger;
using Config = Service.Configuration.Config;

namespace PairingToolGuiClient.Utilities
{
    public static class Utils
    {
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        public static bool IsServiceRunning()
        {
            try
            {
                using (var service = new ServiceController(Global.ServiceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to get the service status. Error: " + e.Message);
                return false;
            }
        }

        public static void StartService()
        {
            try
            {
                using (var service = new ServiceController(Global.ServiceName))
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                }
                Log.Info("Service started.");
            }
            catch (Exception e)
            {
                Log.Error("Failed to start the service. Error: " + e.Message);
            }
        }

        public static void RestartService()
        {
            try
            {
                using (var service = new ServiceController(Global.ServiceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                    }
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                }
                Log.Info("Service restarted.");
            }
            catch (Exception e)
            {
                Log.Error("Failed to restart the service. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Fills Global.Config from the service's configuration (the proxy from the config file,
        /// which the service does not report) and raises PairedDeviceChangedEventHandler when a
        /// phone is paired and it is another than before. When the service does not answer, the
        /// failure is logged and Global.Config stays as it was.
        /// </summary>
        public static void UpdateGlobalConfigs()
        {
            ServiceManagerConfig config;
            try
            {
                config = ServiceManagerGrpcApi.GetConfig();
            }
            catch (Exception e)
            {
                Log.Error("Failed to get the configurations. Error: " + e.Message);
                return;
            }
            string previousDeviceId = Global.Config?.PairedDevice?.DeviceID;

            Global.Config = new Config
            {
                AppID = config.AppID,
                Token = config.Token,
                PairedDevice = config.PairedDevice == null ? null : new Config.Device
                {
                    DeviceID = config.PairedDevice.DeviceID,
                    Model = config.PairedDevice.Model,
                    Name = config.PairedDevice.Name,
                    PairedAt = DateTime.TryParse(config.PairedDevice.PairedAt, out DateTime pairedAt) ? pairedAt : default(DateTime)
                },
                OBR = config.OBR == null ? null : new Config.OnBehalfeRegisteration
                {
                    AccessToken = config.OBR.OBRToken,
                    UserName = config.OBR.UserName,
                    ActivatedAt = DateTime.TryParse(config.OBR.ActivatedAt, out DateTime activatedAt) ? activatedAt : default(DateTime)
                },
                Dev = config.Dev == null ? null : new Config.Development { ServerAddress = config.Dev.ServerAddress, Offline = config.Dev.Offline },
                Proxy = Config.Load().Proxy,
                DriverStatus = (Config.DriverStatusType)config.DriverStatus,
                UserInteractionMonitoringSettings = new Config.UserInteractionMonitoring
                {
                    Status = (Config.UserInteractionMonitoringStastus)config.UserInteractionMonitoringSettings.Status,
                    MaxAllowedUserIdleTime = config.UserInteractionMonitoringSettings.MaxAllowedUserIdleTime
                }
            };

            if (Global.Config.PairedDevice != null && previousDeviceId != Global.Config.PairedDevice.DeviceID)
            {
                Global.PairedDeviceChangedEventHandler?.Invoke(null, EventArgs.Empty);
            }
        }

        public static void EnableDriver()
        {
            ServiceManagerGrpcApi.EnableDriver();
            Global.Config.DriverStatus = Config.DriverStatusType.Enabled;
        }

        public static void DisableDriver()
        {
            ServiceManagerGrpcApi.DisableDriver();
            Global.Config.DriverStatus = Config.DriverStatusType.Disabled;
        }
    }
}
