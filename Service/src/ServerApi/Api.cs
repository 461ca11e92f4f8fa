using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using Service.Configuration;

namespace ServerApi
{
    /// <summary>
    /// Client of the pairing server: the HTTP calls, and the socket that relays FIDO requests to
    /// the phone.
    /// </summary>
    public class Api
    {
        private const string PRODUCTION_SERVER_ADDRESS = "https://server.example/v2";

        private readonly string _token;
        private readonly ProxyConfig _proxy;

        public string ServerAddress { get; }
        public SocketIO SocketIO { get; }

        public Api(string serverAddress, string token, bool withSocket, ProxyConfig proxy, string deviceId = null)
        {
            ServerAddress = serverAddress.TrimEnd('/');
            _token = token;
            _proxy = proxy;

            // The socket is connected by its user (the first FIDO Init), not here.
            if (withSocket)
            {
                SocketIO = new SocketIO(ServerAddress, token, proxy);
            }
        }

        /// <summary>
        /// Registers this installation, which gets a new AppID and Token.
        /// </summary>
        public InitResponse InitRequest(string appVersion)
        {
            return Request<InitResponse>(ServerAddress, "POST", "/register", null, _proxy, new { AppVersion = appVersion });
        }

        public bool IsDevicePaired(string deviceId)
        {
            return Request<PairedResponse>(ServerAddress, "GET", "/devices/" + Uri.EscapeDataString(deviceId) + "/paired", _token, _proxy).Paired;
        }

        /// <summary>
        /// The phone paired last with this application, or null when none is.
        /// </summary>
        public Device? GetLastPairedDevice()
        {
            return Request<Device?>(ServerAddress, "GET", "/devices/last", _token, _proxy);
        }

        /// <summary>
        /// A new pairing link, carrying a one-time code, for the phone to scan as a QR code.
        /// </summary>
        public string GetNewQrCode()
        {
            return Request<QrCodeResponse>(ServerAddress, "POST", "/qrcode", _token, _proxy).Link;
        }

        public static string GetLastVersion()
        {
            return Request<VersionResponse>(GetServerAddress(), "GET", "/version", null, Service.Utilities.Utils.GetProxy()).Version;
        }

        /// <summary>
        /// Saves the latest installer as setup.exe beside the program, where its updater runs it.
        /// </summary>
        public static void DownloadLatestVersion()
        {
            using (var response = Send(GetServerAddress(), "GET", "/installer", null, Service.Utilities.Utils.GetProxy(), null))
            using (var file = File.Create(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "setup.exe")))
            {
                response.GetResponseStream().CopyTo(file);
            }
        }

        public static void SendFeedback(string appId, string email, string description, string logs, string systemInfo)
        {
            Send(GetServerAddress(), "POST", "/feedback", null, Service.Utilities.Utils.GetProxy(),
                new { AppID = appId, Email = email, Description = description, Logs = logs, SystemInfo = systemInfo }).Close();
        }

        /// <summary>
        /// The config's Dev.ServerAddress when it is set, else the production address.
        /// </summary>
        private static string GetServerAddress()
        {
            Config config = Config.Load();
            return config.Dev != null && !String.IsNullOrEmpty(config.Dev.ServerAddress) ? config.Dev.ServerAddress.TrimEnd('/') : PRODUCTION_SERVER_ADDRESS;
        }

        internal static T Request<T>(string serverAddress, string method, string path, string token, ProxyConfig proxy, object body = null)
        {
            using (var response = Send(serverAddress, method, path, token, proxy, body))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string json = reader.ReadToEnd();
                return String.IsNullOrEmpty(json) ? default(T) : JsonSerializer.Deserialize<T>(json);
            }
        }

        private static HttpWebResponse Send(string serverAddress, string method, string path, string token, ProxyConfig proxy, object body)
        {
            var request = (HttpWebRequest)WebRequest.Create(serverAddress + path);
            request.Method = method;
            request.Timeout = 10000;
            IWebProxy webProxy = Utilities.Utils.GetProxy(proxy);
            if (webProxy != null)
            {
                request.Proxy = webProxy;
            }
            if (token != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = token;
            }

            byte[] content = Encoding.UTF8.GetBytes(body == null ? "" : JsonSerializer.Serialize(body));
            if (method != "GET")
            {
                request.ContentType = "application/json";
                request.ContentLength = content.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }
            }

            return (HttpWebResponse)request.GetResponse();
        }

        private class PairedResponse
        {
            public bool Paired { get; set; }
        }

        private class QrCodeResponse
        {
            public string Link { get; set; }
        }

        private class VersionResponse
        {
            public string Version { get; set; }
        }
    }
}
