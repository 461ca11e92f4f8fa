// Example of the client library: makes the calls named on the command line against the running
// service (127.0.0.1:8338) and the tag reader service (127.0.0.1:8337), printing each answer or
// the message of the call's exception.
// Usage: mono Example.exe CALL[=ARG,ARG...] ...   for example: GetConfig EnableOBR=token,user Read
using System;
using System.Linq;
using GrpcClients;

namespace GrpcClients.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                // Only the first '=' splits, so later '=' characters stay in the arguments.
                string[] call = arg.Split(new[] { '=' }, 2);
                // A call without '=' gets no arguments; calls that need arguments[0] then throw,
                // and the failure is printed like any other.
                string[] arguments = call.Length > 1 ? call[1].Split(',') : new string[0];
                // Any exception ends only this call; the loop goes on with the next argument.
                try
                {
                    Console.WriteLine($"{call[0]}: {Call(call[0], arguments)}");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{call[0]} failed: {e.Message}");
                }
            }
        }

        private static string Call(string name, string[] arguments)
        {
            switch (name)
            {
                case "GetConfig":
                    var config = ServiceManagerGrpcApi.GetConfig();
                    return $"AppID {config.AppID}, Token {config.Token}, DriverStatus {config.DriverStatus}, PairedDevice {config.PairedDevice}, " +
                        $"OBR {config.OBR}, Dev {config.Dev}, UserInteractionMonitoring {config.UserInteractionMonitoringSettings.Status} " +
                        $"{config.UserInteractionMonitoringSettings.MaxAllowedUserIdleTime}";
                case "EnableDriver": return Print(ServiceManagerGrpcApi.EnableDriver());
                case "DisableDriver": return Print(ServiceManagerGrpcApi.DisableDriver());
                case "UpdateDeviceInfo":
                    // Missing optional arguments become empty strings, since ElementAtOrDefault
                    // gives null; DeviceID is required.
                    return Print(ServiceManagerGrpcApi.UpdateDeviceInfo(new ServiceManagerGRPC.Device { DeviceID = arguments[0], Model = arguments.ElementAtOrDefault(1) ?? "", Name = arguments.ElementAtOrDefault(2) ?? "" }));
                // The username may be null here; EnableOBR replaces it with an empty string.
                case "EnableOBR": return Print(ServiceManagerGrpcApi.EnableOBR(arguments[0], arguments.ElementAtOrDefault(1)));
                case "DisableOBR": return Print(ServiceManagerGrpcApi.DisableOBR());
                case "SetDevMode": return Print(ServiceManagerGrpcApi.SetDevMode(arguments[0], arguments.ElementAtOrDefault(1) ?? ""));
                case "EnableUserInteractionMonitoring": return Print(ServiceManagerGrpcApi.EnableUserInteractionMonitoring(arguments[0]));
                case "DisableUserInteractionMonitoring": return Print(ServiceManagerGrpcApi.DisableUserInteractionMonitoring());
                // Read gives null when the read failed and nothing was cached.
                case "Read": return TagReaderApi.Read() ?? "(no tag id)";
                // Each reader prints as "Api: device, device", and readers are joined with "; ".
                case "GetStatus": return String.Join("; ", TagReaderApi.GetStatus().Select(r => r.ApiName + ": " + String.Join(", ", r.Devices)));
                case "HasCachedID": return TagReaderApi.HasCachedID().ToString();
                default: throw new ArgumentException("unknown call");
            }
        }

        private static string Print(GRPCResponse response)
        {
            return $"success {response.success}, message {response.message}";
        }
    }
}
