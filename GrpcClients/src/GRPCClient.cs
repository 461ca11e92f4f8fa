using Logger;
using ServiceManagerGRPC;
using System;
using System.Net.NetworkInformation;

namespace GrpcClients
{
    /// <summary>
    /// Plain result pair copied from a service reply's Success and Message fields.
    /// </summary>
    public class GRPCResponse
    {
        public bool success;
        public string message;

        public GRPCResponse(bool success, string message)

        {
            this.success = success;
            this.message = message;
        }
    }

    public class ServiceManagerGrpcApi
    {

        /// <summary>
        /// Loopback host shared by the constructor and SetPort; only the port differs between them.
        /// </summary>
        private const string GRPC_SERVER_ADDRESS = "127.0.0.1";


        /// <summary>
        /// Created during static initialization, so a client on the default port exists before any
        /// static method uses it; Init replaces the instance and SetPort replaces its client.
        /// </summary>
        private static ServiceManagerGrpcApi s_instance = new ServiceManagerGrpcApi();
        

        private ServiceManager.ServiceManagerClient _rpcClient;
        private ServiceManagerGrpcApi ()
        {
            Grpc.Core.Channel channel = new Grpc.Core.Channel ($"{GRPC_SERVER_ADDRESS}:8338", Grpc.Core.ChannelCredentials.Insecure);

            _rpcClient = new ServiceManager.ServiceManagerClient (channel);
        }

        public static void SetPort(int port)
        {
            Grpc.Core.Channel channel = new Grpc.Core.Channel($"{GRPC_SERVER_ADDRESS}:{port}", Grpc.Core.ChannelCredentials.Insecure);
            s_instance._rpcClient = new ServiceManager.ServiceManagerClient(channel);
        }
        
/// <summary>
/// Makes one blocking GetConfig call and maps the reply field by field. DriverStatus and the
/// monitoring Status arrive as strings, are parsed with int.Parse and are cast to their enums
/// without a range check. So "1" becomes enum value 1 even if no member has that value, and a
/// non-numeric string throws FormatException. MaxAllowedUserIdleTime uses uint.Parse, which throws
/// OverflowException for a negative value such as "-5".
/// </summary>
private ServiceManagerConfig _GetConfig()
        {

            ConfigResponse config = _rpcClient.GetConfig(new EmptyRequest());


            return new ServiceManagerConfig
            {
                AppID = config.AppID,
                Token = config.Token,
                PairedDevice = config.PairedDevice,
                OBR = config.OBR,
                Dev = config.Dev,
                DriverStatus = (ServiceManagerConfig.DriverStatusType)int.Parse(config.DriverStatus),
                UserInteractionMonitoringSettings = new ServiceManagerConfig.UserInteractionMonitoring()
                {
                    Status = (ServiceManagerConfig.UserInteractionMonitoringStastus)int.Parse(config.UserInteractionmonitoringSettings.Status),
                    MaxAllowedUserIdleTime = uint.Parse(config.UserInteractionmonitoringSettings.MaxAllowedUserIdleTime)
                }

            } ;

        }

        /// <summary>
        /// Replaces the shared instance, which creates a new channel on the default port.
        /// </summary>
        public static void Init()
        {
            s_instance = new ServiceManagerGrpcApi();
        }

        public static ServiceManagerConfig GetConfig()
        {
            return s_instance._GetConfig();
        }

        
        /// <summary>
        /// A failure reported by the service surfaces as an exception whose text is the method tag
        /// plus the service message, not as a GRPCResponse with success false; the other wrappers
        /// follow the same rule.
        /// </summary>
        public static GRPCResponse EnableDriver()
        {
            var driverStatus = s_instance._rpcClient.EnableDriver(new EmptyRequest());
            if (!driverStatus.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.EnableDriver] " + driverStatus.Message);
                
            }

            return new GRPCResponse(driverStatus.Success, driverStatus.Message);
        }

        public static GRPCResponse DisableDriver()
        {
            var driverStatus = s_instance._rpcClient.DisableDriver(new EmptyRequest());
            if (!driverStatus.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.DisableDriver] " + driverStatus.Message);
            }

            return new GRPCResponse(driverStatus.Success, driverStatus.Message);
        }
        
        /// <summary>
        /// The device message is passed to the service as given.
        /// </summary>
        public static GRPCResponse UpdateDeviceInfo(ServiceManagerGRPC.Device device)
        {
            var status = s_instance._rpcClient.UpdateDeviceInfo(device);

            if (!status.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.UpdateDeviceInfo] " + status.Message);

            }

            return new GRPCResponse(status.Success, status.Message);


        }

        public static GRPCResponse EnableOBR(string accessToken, string username)
        {

            // Null arguments are turned into empty strings before the request is built, because
            // generated protobuf string properties reject null.
            accessToken = accessToken ?? "";
            username = username ?? "";
            var obrStatus = s_instance._rpcClient.EnableOBR(new EnableOBRRequest
            {
                AccessToken = accessToken,
                Username = username
            });

            if (!obrStatus.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.EnableOBR] " + obrStatus.Message);
            }

            return new GRPCResponse(obrStatus.Success, obrStatus.Message);
        }

        public static GRPCResponse DisableOBR()
        {
            var obrStatus = s_instance._rpcClient.DisableOBR(new EmptyRequest());
            if (!obrStatus.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.DisableOBR] " + obrStatus.Message);
            }

            return new GRPCResponse(obrStatus.Success, obrStatus.Message);
        }


        /// <summary>
        /// Both values go into the request unchanged, with offline carried as text.
        /// </summary>
        public static GRPCResponse SetDevMode(string serverAddress, string offline)
        {
            var result = s_instance._rpcClient.SetDevMode(new DevModeRequest
            {
                ServerAddress = serverAddress,
                Offline = offline
            });

            if (!result.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.SetDevMode] " + result.Message);
            }

            return new GRPCResponse(result.Success, result.Message);
        }

        /// <summary>
        /// The idle time is sent as a string; GetConfig later reads the reported value back with
        /// uint.Parse.
        /// </summary>
        public static GRPCResponse EnableUserInteractionMonitoring(string maxAllowedUserIdleTime)
        {

            var result = s_instance._rpcClient.EnableUserInteractionMonitoring(new EnableUserInteractionMonitoringRequest
            {
                MaxAllowedUserIdleTime = maxAllowedUserIdleTime
            });

            if (!result.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.EnableUserInteractionMonitoring] " + result.Message);
            }

            return new GRPCResponse(result.Success, result.Message);
        }

        public static GRPCResponse DisableUserInteractionMonitoring()
        {
            var result = s_instance._rpcClient.DisableUserInteractionMonitoring(new DisableUserInteractionMonitoringRequest());
            if (!result.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.DisableUserInteractionMonitoring] " + result.Message);
            }

            return new GRPCResponse(result.Success, result.Message);
        }


    }

   
}
