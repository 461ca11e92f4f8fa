using ServiceManagerGRPC;
using System;

using Config = Service.Configuration.Config;

namespace Service.ServiceManager
{
    class GrpcService : ServiceManagerGRPC.ServiceManager.ServiceManagerBase
    {
        public readonly int GrpcPort;
        public readonly Grpc.Core.Server Server;

        public GrpcService(int port)
        {
            this.GrpcPort = port;
            Server = new Grpc.Core.Server
            {
                Services = { ServiceManagerGRPC.ServiceManager.BindService(this) },
                Ports = { new Grpc.Core.ServerPort("127.0.0.1", this.GrpcPort, Grpc.Core.ServerCredentials.Insecure) }
            };
        }

        public void Start()
        {
            Server.Start();
            Logger.Log.Info("gRPC server started.");
        }

        public override System.Threading.Tasks.Task<DriverStatusResponse> DisableDriver(EmptyRequest request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: DisableDriver");
            try
            {
                // The config changes only when the driver reports success, so DriverStatus tracks
                // the last switch that took effect. On false, nothing is saved.
                if (Service.Driver.Disable())
                {
                    Service.GlobalConfig.DriverStatus = Config.DriverStatusType.Disabled;
                    Service.GlobalConfig.Save();
                    return System.Threading.Tasks.Task.FromResult(new DriverStatusResponse { Success = true, Message = "OK" });
                }
                else
                {
                    return System.Threading.Tasks.Task.FromResult(new DriverStatusResponse { Success = false, Message = "Could not disable driver." });
                }
            }
            catch (Exception e)
            {
                // This catch, unlike the other handlers, does not log, so only the caller sees the
                // message.
                return System.Threading.Tasks.Task.FromResult(new DriverStatusResponse { Success = false, Message = e.Message });
            }
        }

        public override System.Threading.Tasks.Task<DriverStatusResponse> EnableDriver(EmptyRequest request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: EnableDriver");
            try
            {
                if (Service.Driver.Enable())
                {
                    Service.GlobalConfig.DriverStatus = Config.DriverStatusType.Enabled;
                    Service.GlobalConfig.Save();
                    return System.Threading.Tasks.Task.FromResult(new DriverStatusResponse { Success = true, Message = "OK" });
                }
                else
                {
                    // A false result from Enable is reported to the caller as a missing driver,
                    // and the stored status stays as it was.
                    return System.Threading.Tasks.Task.FromResult(new DriverStatusResponse { Success = false, Message = "Driver is not installed. Please try reinstalling the pairing tool." });
                }
            }
            catch (System.Exception e)
            {
                Logger.Log.Error(e.Message);
                return System.Threading.Tasks.Task.FromResult(new DriverStatusResponse { Success = false, Message = e.Message });
            }
        }

        public override System.Threading.Tasks.Task<UpdateDeviceInfoResponse> UpdateDeviceInfo(Device request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: UpdateDeviceInfo");
            try
            {
                // The literal string "null" is the unpair signal. An empty DeviceID does not match
                // it and is stored as a device.
                if (request.DeviceID == "null")
                {
                    Service.GlobalConfig.PairedDevice = null;
                }
                else
                {
                    // Replaces the whole record. PairedAt is this machine's local time at the
                    // call, and the request's own PairedAt is not used.
                    Service.GlobalConfig.PairedDevice = new Config.Device
                    {
                        DeviceID = request.DeviceID,
                        Model = request.Model,
                        Name = request.Name,
                        PairedAt = DateTime.Now
                    };
                }
                Service.GlobalConfig.Save();
                return System.Threading.Tasks.Task.FromResult(new UpdateDeviceInfoResponse { Success = true, Message = "OK" });
            }
            catch (System.Exception e)
            {
                Logger.Log.Error(e.Message);
                return System.Threading.Tasks.Task.FromResult(new UpdateDeviceInfoResponse { Success = false, Message = e.Message });
            }
        }

        public override System.Threading.Tasks.Task<ConfigResponse> GetConfig(EmptyRequest request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: GetConfig");
            // Returned as is if anything below throws, so the caller gets empty fields rather than
            // an error.
            ConfigResponse configResponse = new ConfigResponse();

            try
            {
                OBRData obr;
                if (Service.GlobalConfig.OBR != null)
                {
                    obr = new OBRData();
                    obr.OBRToken = Service.GlobalConfig.OBR.AccessToken;
                    obr.UserName = Service.GlobalConfig.OBR.UserName;
                    // DateTime.ToString uses the current culture, so the text format depends on
                    // the service's locale.
                    obr.ActivatedAt = Service.GlobalConfig.OBR.ActivatedAt.ToString();
                }
                else
                {
                    obr = null;
                }

                Device device;
                if (Service.GlobalConfig.PairedDevice != null)
                {
                    device = new Device();
                    device.DeviceID = Service.GlobalConfig.PairedDevice.DeviceID;
                    device.Model = Service.GlobalConfig.PairedDevice.Model;
                    device.PairedAt = Service.GlobalConfig.PairedDevice.PairedAt.ToString();
                    device.Name = Service.GlobalConfig.PairedDevice.Name;
                }
                else
                {
                    device = null;
                }

                DevSettings dev;
                if (Service.GlobalConfig.Dev != null)
                {
                    dev = new DevSettings();
                    dev.Offline = Service.GlobalConfig.Dev.Offline;
                    dev.ServerAddress = Service.GlobalConfig.Dev.ServerAddress;
                }
                else
                {
                    dev = null;
                }

                // DriverStatus becomes "0" only for Disabled; Enabled and a null status both give
                // "1". ServerPublicKey, Proxy and the OBR refresh token are not included.
                configResponse = new ConfigResponse
                {
                    AppID = Service.GlobalConfig.AppID,
                    Token = Service.GlobalConfig.Token,
                    DriverStatus = Service.GlobalConfig.DriverStatus == Config.DriverStatusType.Disabled ? "0" : "1",
                    OBR = obr,
                    PairedDevice = device,
                    Dev = dev,
                    UserInteractionmonitoringSettings = new UserInteractionmonitoringSettings
                    {
                        Status = Service.GlobalConfig.UserInteractionMonitoringSettings.Status == Config.UserInteractionMonitoringStastus.Disabled ? "0" : "1",
                        MaxAllowedUserIdleTime = Service.GlobalConfig.UserInteractionMonitoringSettings.MaxAllowedUserIdleTime.ToString()
                    }
                };

            }
            catch (System.Exception e)
            {
                Logger.Log.Error(e.Message);
            }

            return System.Threading.Tasks.Task.FromResult(configResponse);
        }

        public override System.Threading.Tasks.Task<EnableOBRResponse> EnableOBR(EnableOBRRequest request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: EnableOBR");
            try
            {
                // A new object replaces any previous one, so RefreshToken, which the request does
                // not carry, ends up null.
                Service.GlobalConfig.OBR = new Config.OnBehalfeRegisteration
                {
                    AccessToken = request.AccessToken,
                    UserName = request.Username,
                    ActivatedAt = DateTime.Now
                };
                Service.GlobalConfig.Save();
                return System.Threading.Tasks.Task.FromResult(new EnableOBRResponse { Success = true, Message = "OK" });
            }
            catch (System.Exception e)
            {
                Logger.Log.Error(e.Message);
                return System.Threading.Tasks.Task.FromResult(new EnableOBRResponse { Success = false, Message = e.Message });
            }
        }

        public override System.Threading.Tasks.Task<DisableOBRResponse> DisableOBR(EmptyRequest request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: DisableOBR");
            try
            {
                // A null OBR is left out of the XML on the next Save, so the section disappears
                // from the file.
                Service.GlobalConfig.OBR = null;
                Service.GlobalConfig.Save();
                return System.Threading.Tasks.Task.FromResult(new DisableOBRResponse { Success = true, Message = "OK" });
            }
            catch (System.Exception e)
            {
                Logger.Log.Error(e.Message);
                return System.Threading.Tasks.Task.FromResult(new DisableOBRResponse { Success = false, Message = e.Message });
            }
        }

        public override System.Threading.Tasks.Task<DevModeResponse> SetDevMode(DevModeRequest request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: SetDevMode");
            try
            {
                // Service.InitConfig uses Dev.ServerAddress in place of its built-in address, so
                // this setting redirects the next token request made at start-up.
                Service.GlobalConfig.Dev = new Config.Development
                {
                    ServerAddress = request.ServerAddress,
                    Offline = request.Offline
                };
                Service.GlobalConfig.Save();
                return System.Threading.Tasks.Task.FromResult(new DevModeResponse { Success = true, Message = "OK" });
            }
            catch (System.Exception e)
            {
                Logger.Log.Error(e.Message);
                return System.Threading.Tasks.Task.FromResult(new DevModeResponse { Success = false, Message = e.Message });
            }
        }

        public override System.Threading.Tasks.Task<EnableUserInteractionMonitoringResponse> EnableUserInteractionMonitoring(EnableUserInteractionMonitoringRequest request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: EnableUserInteractionMonitoring");
            try
            {
                // Both monitoring handlers assume the section exists, as Service.Init ensures. If
                // it is null, the exception is reported as a failure.
                Service.GlobalConfig.UserInteractionMonitoringSettings.Status = Config.UserInteractionMonitoringStastus.Enabled;
                // uint.Parse accepts only a non-negative integer. For example, "30000" gives
                // 30000; "abc" throws FormatException; "-5" or anything above 4294967295 throws
                // OverflowException. In each failing case the catch replies with failure and Save
                // is skipped.
                Service.GlobalConfig.UserInteractionMonitoringSettings.MaxAllowedUserIdleTime = uint.Parse(request.MaxAllowedUserIdleTime);
                Service.GlobalConfig.Save();
                return System.Threading.Tasks.Task.FromResult(new EnableUserInteractionMonitoringResponse { Success = true, Message = "OK" });
            }
            catch (System.Exception e)
            {
                Logger.Log.Error(e.Message);
                return System.Threading.Tasks.Task.FromResult(new EnableUserInteractionMonitoringResponse { Success = false, Message = e.Message });
            }
        }

        public override System.Threading.Tasks.Task<DisableUserInteractionMonitoringResponse> DisableUserInteractionMonitoring(DisableUserInteractionMonitoringRequest request, Grpc.Core.ServerCallContext context)
        {
            Logger.Log.Info("gRPC task executed: DisableUserInteractionMonitoring");
            try
            {
                // Only the status changes; the stored idle time is kept and still shows in
                // GetConfig.
                Service.GlobalConfig.UserInteractionMonitoringSettings.Status = Config.UserInteractionMonitoringStastus.Disabled;
                Service.GlobalConfig.Save();
                return System.Threading.Tasks.Task.FromResult(new DisableUserInteractionMonitoringResponse { Success = true, Message = "OK" });
            }
            catch (System.Exception e)
            {
                Logger.Log.Error(e.Message);
                return System.Threading.Tasks.Task.FromResult(new DisableUserInteractionMonitoringResponse { Success = false, Message = e.Message });
            }
        }
    }
}
