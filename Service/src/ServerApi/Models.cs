using System;
using Service.Configuration;

namespace ServerApi
{
    public class InitResponse
    {
        public string AppID { get; set; }
        public string Token { get; set; }

        public override string ToString()
        {
            return "{ AppID: " + AppID + ", Token: " + Token + " }";
        }
    }

    /// <summary>
    /// A phone paired with this application, as the pairing server reports it.
    /// </summary>
    public struct Device
    {
        public string Id { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public DateTime PairedTime { get; set; }
    }

    public class ProxyConfig
    {
        public Config.ProxySource Source { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// A CTAP-BLE request relayed by the server to the paired phone (DeviceID) or, in OBR mode,
    /// to the user's phone (OBRToken).
    /// </summary>
    public class SocketRequest
    {
        public ushort RequestID { get; set; }
        public string DeviceID { get; set; }
        public string Message { get; set; }
        public string OBRToken { get; set; }
        public string ProximityID { get; set; }
        public string ChannelID { get; set; }
    }

    /// <summary>
    /// The phone's answer: a CTAP-BLE frame in hex, and a fresh GetInfo when the phone sends one.
    /// </summary>
    public struct SocketResponse
    {
        public ushort RequestID { get; set; }
        public string Data { get; set; }
        public string GetInfo { get; set; }

        public override string ToString()
        {
            return "{ RequestID: " + RequestID + ", Data: " + Data + ", GetInfo: " + GetInfo + " }";
        }
    }
}
