using System;
using System.Net;
using Service.Configuration;

namespace ServerApi.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// The proxy for the server calls: the system's, or the configured host and port with its
        /// credentials. Null when no proxy is configured.
        /// </summary>
        public static IWebProxy GetProxy(ProxyConfig proxyConfig)
        {
            if (proxyConfig == null)
            {
                return null;
            }

            if (proxyConfig.Source == Config.ProxySource.System)
            {
                return WebRequest.GetSystemWebProxy();
            }

            var proxy = new WebProxy(proxyConfig.Host, int.Parse(proxyConfig.Port));
            if (!String.IsNullOrEmpty(proxyConfig.Username))
            {
                proxy.Credentials = new NetworkCredential(proxyConfig.Username, proxyConfig.Password);
            }
            return proxy;
        }
    }
}
