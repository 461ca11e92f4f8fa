using Logger;
using ServerApi;
using Service.Configuration;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;

namespace Service.Utilities
{
    public class Utils
    {
        /// <summary>
        /// Converts a string (without dashes) in to a byte array
        /// </summary>
        public static byte[] StringToByteArray(string strByteArray)
        {
            if (string.IsNullOrEmpty(strByteArray))
            {
                return new byte[0];
            }

            byte[] byteArray = new byte[strByteArray.Length / 2];

            if ((strByteArray.Length % 2) != 0)
            {
                byteArray = new byte[(strByteArray.Length / 2) + 1];
                strByteArray += "0";
            }

            for (int i = 0; i < strByteArray.Length; i += 2)
            {
                byteArray[i / 2] = Convert.ToByte(strByteArray.Substring(i, 2), 16);
            }

            return byteArray;
        }

        /// <summary>
        /// Converts a byte array into plain string representing that byte array
        /// </summary>
        public static string ByteArrayToString(byte[] byteArray)
        {
            StringBuilder hex = new StringBuilder(byteArray.Length * 2);

            foreach (byte b in byteArray)
            {
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }

        /// <summary>
        /// Converts a byte array into a string representation (ex {00 01 02 0A} in to "0001020A")
        /// </summary>
        /// <param name="byteArray">The to be converted array</param>
        /// <param name="size">The size of the array</param>
        public static string ByteArrayToHexStringWithSize(byte[] byteArray, int size)
        {
            return BitConverter.ToString(byteArray, 0, size).Replace("-", "");
        }

        /// <summary>
        /// Gets the application's version
        /// </summary>
        public static string GetApplicationVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Checks if the pairing tool has access to the internet
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            var proxyConfig = Config.Load().Proxy;
            IWebProxy proxy = null;
            // The proxy is built before the try block, so an exception from GetProxy escapes this
            // method instead of returning false.
            if (proxyConfig != null)
            {
                proxy = ServerApi.Utilities.Utils.GetProxy(new ServerApi.ProxyConfig()
                {
                    Source = proxyConfig.Source,
                    Host = proxyConfig.Host,
                    Port = proxyConfig.Port,
                    Username = proxyConfig.Username,
                    Password = proxyConfig.Password
                });
            }


            try
            {
                if (proxyConfig == null)
                {
                    using Ping pinger = new Ping();
                    string host = "8.8.8.8";
                    byte[] buffer = new byte[32];
                    int timeout = 3500;
                    PingOptions pingOptions = new PingOptions();
                    PingReply reply = pinger.Send(host, timeout, buffer, pingOptions);
                    return reply.Status == IPStatus.Success;
                }

                var client = (HttpWebRequest)WebRequest.Create("http://daldabex.com");
                if (proxy != null)
                {
                    client.Proxy = proxy;
                }
                client.KeepAlive = false;
                client.Timeout = 10000;
                // Any response that does not throw counts as connected. HttpWebRequest throws on
                // HTTP error statuses, so those count as offline.
                using (var response = (HttpWebResponse)client.GetResponse())
                    return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the proxy configuration if configuration data is found
        /// </summary>
        public static ProxyConfig GetProxy()
        {
            Config config = Config.Load();
            if (config != null && config.Proxy != null)
            {
                return new ProxyConfig()
                {
                    Source = config.Proxy.Source,
                    Host = config.Proxy.Host,
                    Port = config.Proxy.Port,
                    Username = config.Proxy.Username,
                    Password = config.Proxy.Password
                };
            }

            return null;
        }

        /// <summary>
        /// Checks if the configuration is valid
        /// </summary>
        public static bool IsConfigValid(Config config)
        {
            if (config == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(config.Token))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if there's an active OBR
        /// </summary>
        public static bool IsObrActive()
        {
            return ServiceManager.Service.GlobalConfig.OBR != null;
        }

        /// <summary>
        /// Checks if there's a paired device
        /// </summary>
        public static bool HasPairedDevice()
        {
            return ServiceManager.Service.GlobalConfig.PairedDevice != null;
        }
    }
}
