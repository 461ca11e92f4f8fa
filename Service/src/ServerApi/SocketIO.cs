using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SocketIOClient;
using SocketIOClient.Protocol.WebSocket;

namespace ServerApi
{
    /// <summary>
    /// The socket to the pairing server, on the SocketIOClient package: requests go out as
    /// "request" events acknowledged with their delivery, the phone's answers come back as
    /// "response" events.
    /// </summary>
    public class SocketIO
    {
        private readonly string _serverAddress;
        private readonly string _token;
        private readonly ProxyConfig _proxy;
        private SocketIOClient.SocketIO _client;

        /// <summary>Raised with the server's acknowledgement: whether the phone got the request.</summary>
        public event EventHandler<bool> RequestDeliveryEventHandler;
        /// <summary>Raised with the phone's answer.</summary>
        public event EventHandler<SocketResponse?> SocketResponseReadyEventHandler;

        public SocketIO(string serverAddress, string token, ProxyConfig proxy)
        {
            _serverAddress = serverAddress;
            _token = token;
            _proxy = proxy;
        }

        /// <summary>
        /// Starts connecting in the background, retrying while the connection fails.
        /// </summary>
        public Task ConnectAsync(string deviceId = null)
        {
            return Task.Run(() => Connect(deviceId, true));
        }

        /// <summary>
        /// Connects and waits for the connection; with autoConnect, failed attempts are retried.
        /// Failures are logged.
        /// </summary>
        public void Connect(string deviceId, bool autoConnect)
        {
            var client = new SocketIOClient.SocketIO(new Uri(_serverAddress), new SocketIOOptions
            {
                Query = new NameValueCollection { ["token"] = _token ?? "", ["deviceId"] = deviceId ?? "" },
                Reconnection = autoConnect
            }, services =>
            {
                IWebProxy proxy = Utilities.Utils.GetProxy(_proxy);
                if (proxy != null)
                {
                    services.AddSingleton(new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true }));
                    services.AddSingleton(new WebSocketOptions { Proxy = proxy });
                }
            });
            client.On("response", context =>
            {
                SocketResponseReadyEventHandler?.Invoke(this, context.GetValue<SocketResponse>(0));
                return Task.CompletedTask;
            });
            var previous = _client;
            _client = client;
            previous?.Dispose();

            try
            {
                client.ConnectAsync().Wait();
                Logger.Log.Info("Socket connected.");
            }
            catch (Exception e)
            {
                Logger.Log.Error("Failed to connect the socket. Error: " + e.GetBaseException().Message);
            }
        }

        public void Disconnect()
        {
            try
            {
                _client?.DisconnectAsync().Wait();
            }
            catch (Exception e)
            {
                Logger.Log.Warn("Failed to disconnect the socket. Error: " + e.GetBaseException().Message);
            }
        }

        public bool IsConnected()
        {
            return _client != null && _client.Connected;
        }

        /// <summary>
        /// A dropped connection is no longer retried.
        /// </summary>
        public void DisableAutoConnect()
        {
            if (_client != null)
            {
                _client.Options.Reconnection = false;
            }
        }

        /// <summary>
        /// Sends the request; with notifyDelivery, the server's acknowledgement (or a failure to
        /// send) raises RequestDeliveryEventHandler.
        /// </summary>
        public void Send(SocketRequest request, bool notifyDelivery)
        {
            try
            {
                _client.EmitAsync("request", new object[] { request }, ack =>
                {
                    if (notifyDelivery)
                    {
                        RequestDeliveryEventHandler?.Invoke(this, ack.GetValue<bool>(0));
                    }
                    return Task.CompletedTask;
                }).Wait();
            }
            catch (Exception e)
            {
                Logger.Log.Error("Failed to send the request. Error: " + e.GetBaseException().Message);
                if (notifyDelivery)
                {
                    RequestDeliveryEventHandler?.Invoke(this, false);
                }
            }
        }
    }
}
