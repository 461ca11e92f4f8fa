/*
 * Relays FIDO CTAP HID requests from the platform to a paired smartphone, or to an OBR session,
 * over the server socket, and answers the platform with the smartphone's reply.
 * OnFidoRequestReceived sorts each packet by type. Init and GetInfo are answered locally, Cancel
 * is forwarded and answered at once, and other CBOR commands are sent to the server before the
 * keepalive timer starts. Each 50 ms tick of the timer polls for a reply whose ID matches
 * _requestID, which SmartPhoneResponseReceived stores from the socket thread. Until that reply
 * arrives the tick sends a keepalive, and after 800 ticks it sends a timeout. _channelID,
 * _requestID, _response, _isDelivered and _keepaliveType are shared between the platform callback,
 * the socket events and the timer thread.
 */
using System;
using System.Threading.Tasks;

using Fido.CTAP;

using BluetoothHandler;

using PeterO.Cbor;

using ServerApi;

using Service.Utilities;

using Service.Configuration;
using Config = Service.Configuration.Config;
using Utils = Service.Utilities.Utils;

using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace Service.SecurityKeys
{
    public class SmartphoneFidoSecurityKey
    {
        #region Fields

        /// <summary>
        /// Set only by StartSendingKeepalive and StopSendingKeepalive; OnFidoRequestReceived reads
        /// it to stop a running keepalive before handling the next packet.
        /// </summary>
        public bool SendingKeepalive;
        /// <summary>
        /// Counted in hex characters, so UpdateGetInfo skips the first three bytes of a GetInfo hex
        /// string.
        /// </summary>
        private const int GET_INFO_START_INDEX = 6;
        /// <summary>
        /// A GetInfo string shorter than this many hex characters, or a null one, is replaced by
        /// the built-in GETINFO constant.
        /// </summary>
        private const int GET_INFO_MIN_LENGHT = 20;
        private const short KEEP_ALIVE_INTERVAL_MS = 50;
        private const short MAX_KEEP_ALIVE_COUNT = 800;//50 ms * 800 = 40 s

        /// <summary>
        /// Fallback GetInfo reply as hex; it is used until the smartphone sends its own.
        /// </summary>
        private const string GETINFO = "83004500a50181684649444f5f325f3002816b686d61632d736563726574035039a5647e1853446ca1f6a79bae9f5bc704a462726bf5627570f5627576f564706c6174f405190800";

        private const string CANCEL_REQUEST = "BE0000";

        private Api _api;

        /// <summary>
        /// Written by SmartPhoneResponseReceived and cleared by GetResponse once the timer has
        /// turned it into a reply.
        /// </summary>
        private SocketResponse? _response;

        private CborSubCommands _commandType;
        /// <summary>
        /// Channel of the most recent platform request; every later reply, including timer-driven
        /// keepalives and timeouts, is addressed to it.
        /// </summary>
        private byte[] _channelID;
        /// <summary>
        /// Gates the switch to UserPresence keepalives; Init clears it, and it is set by
        /// MakeCredential or by a successful delivery event.
        /// </summary>
        private bool _isDelivered;

        /// <summary>
        /// Cached GetInfo packet; read only through GetInfoResponse, which stamps the current
        /// channel on it.
        /// </summary>
        private CtapHid _getInfo;

        private Timer _keepAliveTimer;
        /// <summary>
        /// Reset to Processing on each Init; it stays UserPresence once switched until the next
        /// Init.
        /// </summary>
        private KeepaliveType _keepaliveType = KeepaliveType.Processing;

        /// <summary>
        /// Incremented for every forwarded command and cancel; only a response carrying the current
        /// value is accepted.
        /// </summary>
        private ushort _requestID;
        /// <summary>
        /// Counts ticks since the last stop; StartSendingKeepalive does not reset it, so it depends
        /// on StopSendingKeepalive having done so.
        /// </summary>
        private ushort _keepAliveCount;

        private Advertiser _advertiser;
        /// <summary>
        /// Lets one Init be dropped while the socket connects, so the platform's next Init goes
        /// ahead even if the connection is still pending.
        /// </summary>
        private bool _initIgnoredOnce;

        /// <summary>
        /// Time presence was last confirmed; keepalive sends also refresh it, so an active exchange
        /// keeps the window open.
        /// </summary>
        private DateTime _lastUserPresenceValidityTime;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds the initial GetInfo reply, the keepalive timer and the API client. The server
        /// address comes from the Dev settings when they exist, and the paired device ID is passed
        /// only when a device is paired.
        /// </summary>
        public SmartphoneFidoSecurityKey()
        {
            _channelID = new byte[4];
            _requestID = 0;
            // _channelID is still four zero bytes here, which is harmless because the
            // GetInfoResponse getter overwrites the channel on every read.
            UpdateGetInfo(null);

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so OnKeepAliveTimerEvent
            // runs apart from the platform and socket callbacks.
            _keepAliveTimer = new Timer(KEEP_ALIVE_INTERVAL_MS);
            _keepAliveTimer.Elapsed += OnKeepAliveTimerEvent;

            if (ServiceManager.Service.GlobalConfig.Dev == null)
            {
                if (ServiceManager.Service.GlobalConfig.PairedDevice != null)
                {
                    _api = new Api("https://server.example/v2", ServiceManager.Service.GlobalConfig.Token, true, Utils.GetProxy(), ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID);
                }
                else
                {
                    _api = new Api("https://server.example/v2", ServiceManager.Service.GlobalConfig.Token, true, Utils.GetProxy());
                }
            }
            else
            {
                if (ServiceManager.Service.GlobalConfig.PairedDevice != null)
                {
                    _api = new Api(ServiceManager.Service.GlobalConfig.Dev.ServerAddress, ServiceManager.Service.GlobalConfig.Token, true, Utils.GetProxy(), ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID);
                }
                else
                {
                    _api = new Api(ServiceManager.Service.GlobalConfig.Dev.ServerAddress, ServiceManager.Service.GlobalConfig.Token, true, Utils.GetProxy());
                }
            }

            // Delivery results and smartphone replies arrive through these socket events rather
            // than as return values from Send.
            _api.SocketIO.RequestDeliveryEventHandler += OnRequestDelivery;
            _api.SocketIO.SocketResponseReadyEventHandler += SmartPhoneResponseReceived;

            _advertiser = new Advertiser();

            _initIgnoredOnce = false;

            _lastUserPresenceValidityTime = DateTime.Now;

            Logger.Log.Debug("Server address is: " + _api.ServerAddress);
        }

        #endregion

        #region Exported Functions

        /// <summary>
        /// Besides halting the timer, this resets the tick count so the next Start gets a full
        /// timeout window, and it turns off socket auto-connect.
        /// </summary>
        public void StopSendingKeepalive()
        {
            _keepAliveTimer.Stop();
            SendingKeepalive = false;
            _keepAliveCount = 0;
            _api.SocketIO.DisableAutoConnect();

            Logger.Log.Info("KeepAlive sending timer stopped.");
        }

        public void StartSendingKeepalive()
        {
            _keepAliveTimer.Start();
            SendingKeepalive = true;

            Logger.Log.Info("KeepAlive sending timer started.");
            Logger.Log.Info($"Keepalive type: {_keepaliveType}");
        }

        /// <summary>
        /// No CBOR command is answered here. It is forwarded, and its reply is sent later by
        /// OnKeepAliveTimerEvent. The other packet types get an immediate reply unless Init is
        /// dropped, in which case nothing is sent.
        /// </summary>
        public void OnFidoRequestReceived(CtapHid request)
        {
            Logger.Log.Info("FIDO request received.");

            // A new packet supersedes whatever the timer was waiting for, and stopping also resets
            // the tick count.
            if (SendingKeepalive)
            {
                StopSendingKeepalive();
            }

            // Taken before dispatch so that the immediate reply and any later timer replies use
            // this request's channel.
            _channelID = request.ChannelId;

            CtapHid response = null;

            if (CtapHidUtils.IsInitPacket(request))
            {
                // With neither a pairing nor OBR there is nobody to forward to, so the Init gets
                // no reply at all.
                if (!Utils.HasPairedDevice() && !Utils.IsObrActive())
                {
                    Logger.Log.Warn("No smart phone has been paired and OBR is not active. FIDO request ignored.");
                    return;
                }

                // The first Init while disconnected is dropped after an async connect is started;
                // if the socket is still down on the next Init, that one passes because the flag
                // is set.
                if (_initIgnoredOnce == false && !_api.SocketIO.IsConnected())
                {
                    Logger.Log.Info("Socket was not connected. Attempting to connect to it Asyncronously...");

                    if (ServiceManager.Service.GlobalConfig.PairedDevice != null)
                    {
                        _api.SocketIO.ConnectAsync(ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID);
                    }
                    else
                    {
                        _api.SocketIO.ConnectAsync();
                    }

                    // The return below leaves the platform without an Init reply, so it has to
                    // retry.
                    _initIgnoredOnce = true;
                    return;
                }
                else if (_api.SocketIO.IsConnected())
                {
                    // A live connection clears the flag so a later disconnect again gets one
                    // dropped Init while reconnecting.
                    _initIgnoredOnce = false;
                }

                // When monitoring is enabled and presence can't be confirmed, the Init is dropped
                // with no reply.
                if (ServiceManager.Service.GlobalConfig.UserInteractionMonitoringSettings.Status == Config.UserInteractionMonitoringStastus.Enabled && !IsUserPresenceGuaranteed())
                {
                    return;
                }

                // The advertiser is started here because its advertisingDataHex is later sent as
                // ProximityID with every forwarded command.
                _advertiser.Start(40000);

                // A new transaction starts with Processing keepalives and undelivered state, so
                // UserPresence from a previous exchange doesn't carry over.
                _keepaliveType = KeepaliveType.Processing;

                _isDelivered = false;
                response = CtapHidUtils.MakeInitResponse(request);
                Logger.Log.Info("FIDO CTAP command processed: Init");
            }
            else if (CtapHidUtils.IsGetInfoPacket(request))
            {
                // The cached reply may already have been replaced by a GetInfo string from an
                // earlier smartphone response.
                _initIgnoredOnce = false;
                _commandType = CborSubCommands.GetInfo;
                response = GetInfoResponse;
                Logger.Log.Info("FIDO CTAP command processed: GetInfo");
            }
            else if (CtapHidUtils.IsCancelCommand(request))
            {
                // The cancel goes out on a background task and the platform gets KEEPALIVE_CANCEL
                // at once, without waiting for the server.
                SendCancelToServer(request);

                response = CtapHidUtils.MakeCborResponse(CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL, request.ChannelId);
                Logger.Log.Info("FIDO CTAP command processed: Cancel");
            }
            else if (CtapHidUtils.IsCborPacket(request))
            {
                // Only MakeCredential, GetAssertion and ClientPin set _commandType; any other CBOR
                // subcommand is still forwarded, and the log shows the previous type.
                if (CtapHidUtils.IsMakeCredential(request) || CtapHidUtils.IsGetAssertion(request))
                {
                    if (CtapHidUtils.IsMakeCredential(request))
                    {
                        _commandType = CborSubCommands.MakeCredential;
                        // MakeCredential counts as delivered at once, so its UP flag can switch
                        // the keepalive type; GetAssertion must wait for OnRequestDelivery to
                        // report success.
                        _isDelivered = true;
                    }
                    else
                    {
                        _commandType = CborSubCommands.GetAssertion;
                    }

                    //WORKAROUND: For the user interaction flag
                    if (CtapHidUtils.HasUP(request, CtapHidUtils.PacketType.CBOR) && _isDelivered && _keepaliveType != KeepaliveType.UserPresence)
                    {
                        // Example: with Init, then GetAssertion with UP before a delivery event,
                        // the type stays Processing; after a successful delivery, the next
                        // UP-flagged GetAssertion switches it.
                        Logger.Log.Info($"Keepalive type changed to: {KeepaliveType.UserPresence}");
                        _keepaliveType = KeepaliveType.UserPresence;
                    }
                }
                else if (CtapHidUtils.IsClientPin(request))
                {
                    _commandType = CborSubCommands.GetPinToken;
                }

                // Sending runs on a background task, so the keepalive timer starts before the
                // request reaches the server.
                OnCBORCommandReceived(request);

                Logger.Log.Info($"FIDO CTAP command processed: CBOR({_commandType})");
                StartSendingKeepalive();
            }
            else
            {
                // Anything not recognised is rejected on the request's own channel.
                response = CtapHidUtils.MakeCborResponse(CtapStatusCode.CTAP1_ERR_INVALID_COMMAND, request.ChannelId);
                Logger.Log.Warn("Invalid FIDO CTAP command!");
            }


            // Null here means either a CBOR command whose reply comes from the timer, or a dropped
            // Init.
            if (response != null)
            {
                try
                {
                    ServiceManager.Service.ResponseReady(response);
                }
                catch(Exception ex)
                {
                    Logger.Log.Error("Failed to send response to FIDO platform. Error; " + ex.Message);
                    StopSendingKeepalive();
                }
            }
        }

        /// <summary>
        /// Raised by the socket when the server reports delivery. Success only marks the request
        /// delivered. Failure ends the wait and reports OPERATION_DENIED on the last request's
        /// channel.
        /// </summary>
        public void OnRequestDelivery(object sender, bool success)
        {
            if (success)
            {
                _isDelivered = true;
            }
            else//operation denied
            {
                StopSendingKeepalive();

                try
                {
                    ServiceManager.Service.ResponseReady(CtapHidUtils.MakeCborResponse(CtapStatusCode.CTAP2_ERR_OPERATION_DENIED, _channelID));
                }
                catch(Exception ex)
                {
                    Logger.Log.Error("Failed to send CTAP2_ERR_OPERATION_DENIED to FIDO platform. Error; " + ex.Message);
                }
            }
        }

        #endregion

        #region Msc Functions

        /// <summary>
        /// Drops the current connection and reconnects synchronously, passing the paired device ID
        /// when one exists and null otherwise.
        /// </summary>
        public void ReconnectSocket()
        {
            _api.SocketIO.Disconnect();

            if (ServiceManager.Service.GlobalConfig.PairedDevice != null)
            {
                _api.SocketIO.Connect(ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID, true);
            }
            else
            {
                _api.SocketIO.Connect(null, true);
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// The getter writes the current _channelID into the cached packet itself, so each GetInfo
        /// reply carries the latest channel.
        /// </summary>
        private CtapHid GetInfoResponse
        {
            get
            {
                _getInfo.ChannelId = _channelID;
                return _getInfo;
            }

            set
            {
                _getInfo = value;
            }
        }

        /// <summary>
        /// The first byte is removed by going through hex and dropping two characters, and the rest
        /// is decoded as CBOR. Key 4 is the options map of a CTAP2 GetInfo response, and
        /// "clientPin" takes precedence over "uv" when both are present.
        /// </summary>
        private GetInfoType CheckGetInfoType(byte[] getInfo)
        {
            byte[] info = Utils.StringToByteArray(BitConverter.ToString(getInfo).Replace("-", String.Empty).Substring(2));
            CBORObject cBORObject = CBORObject.DecodeFromBytes(info);
            
            if(cBORObject.ContainsKey(4))
            {
                if(cBORObject[4].ContainsKey("clientPin"))
                {
                    return GetInfoType.ClientPin;
                }
                else if(cBORObject[4].ContainsKey("uv"))
                {
                    return GetInfoType.NoneClientPin;
                }
                else
                {
                    return GetInfoType.None;
                }
            }

            return GetInfoType.None;
        }

        private enum GetInfoType
        {
            None,
            ClientPin,
            NoneClientPin
        }
        
        /// <summary>
        /// The payload length is split into high and low bytes; for a 300-byte payload these are
        /// 0x01 and 0x2C.
        /// </summary>
        private void UpdateGetInfo(string getInfo)
        {
            byte[] getInfoByte;
            if (string.IsNullOrEmpty(getInfo) || getInfo.Length < GET_INFO_MIN_LENGHT)
            {
                // Null, empty and short inputs all take this branch, so a cached GetInfo reply
                // always exists.
                getInfoByte = Utils.StringToByteArray(GETINFO.Substring(GET_INFO_START_INDEX));
            }
            else
            {
                getInfoByte = Utils.StringToByteArray(getInfo.Substring(GET_INFO_START_INDEX));
            }

            // CTAPHID_CBOR is sent as the command byte, then the payload length in two bytes.
            GetInfoResponse = new CtapHid(_channelID, CtapHidUtils.Cbor, (byte)(getInfoByte.Length >> 8), (byte)getInfoByte.Length, getInfoByte);
        }

        /// <summary>
        /// Ticks go 1 to 799, sending a keepalive each time while no reply is ready. Tick 800 fails
        /// the check and sends CTAP1_ERR_TIMEOUT instead. A ready reply is sent on whichever tick
        /// finds it, and the timer is then stopped.
        /// </summary>
        private void OnKeepAliveTimerEvent(object sender, ElapsedEventArgs args)
        {
            _keepAliveCount++;

            CtapHid response = GetResponse();
            if (response == null)
            {
                if (_keepAliveCount < MAX_KEEP_ALIVE_COUNT)
                {
                    try
                    {
                        ServiceManager.Service.ResponseReady(CtapHidUtils.MakeKeepalivePacket(_channelID, _keepaliveType));
                        // A keepalive that is delivered counts as recent activity, which extends
                        // the presence window used by IsUserPresenceGuaranteed.
                        UpdateUserPresenceFlagValidity();
                    }
                    catch(Exception ex)
                    {
                        Logger.Log.Error("Failed to send keepalive to FIDO platform. Error; " + ex.Message);
                        StopSendingKeepalive();
                    }
                }
                else
                {
                    Logger.Log.Error("FIDO CTAP process timed out.");

                    try
                    {
                        ServiceManager.Service.ResponseReady(CtapHidUtils.MakeCborResponse(CtapStatusCode.CTAP1_ERR_TIMEOUT, _channelID));
                    }
                    catch (Exception e)
                    {
                        Logger.Log.Error("Failed to send timeout message to FIDO platform. Error; " + e.Message);
                    }
                    finally
                    {
                        // Stops in finally so the timer ends even if the timeout message can't be
                        // sent.
                        StopSendingKeepalive();
                    }
                }
            }
            else
            {
                try
                {
                    ServiceManager.Service.ResponseReady(response);
                }
                catch(Exception ex)
                {
                    Logger.Log.Error("Failed to send response to FIDO platform. Error; " + ex.Message);
                }
                finally
                {
                    // One reply ends the exchange whether or not sending it succeeded.
                    StopSendingKeepalive();
                }
            }
        }

        private void UpdateUserPresenceFlagValidity()
        {
            _lastUserPresenceValidityTime = DateTime.Now;
        }

        /// <summary>
        /// First checks the stored window. The elapsed time, truncated to whole seconds, is
        /// compared with MaxAllowedUserIdleTime divided by 1000. With a setting of 30000, 30.9 s
        /// still passes. If the window has expired, the monitoring process is asked for the idle
        /// time in milliseconds.
        /// </summary>
        private bool IsUserPresenceGuaranteed()
        {
            TimeSpan idleTime = (DateTime.Now - _lastUserPresenceValidityTime);

            if ((ulong)idleTime.TotalSeconds <= ServiceManager.Service.GlobalConfig.UserInteractionMonitoringSettings.MaxAllowedUserIdleTime / 1000)
            {
                _lastUserPresenceValidityTime = DateTime.Now;
                Logger.Log.Info("User presence guaranteed.");
                return true;
            }

            // If the monitoring process can't be started, presence is assumed and the window is
            // renewed rather than blocking the request.
            try
            {
                UserInteractionMonitoring.StartUserIneractionMonitoringProcess();
                Logger.Log.Info("User Interaction Monitoring process started.");
            }
            catch(Exception ex)
            {
                Logger.Log.Info("Failed to run User Interaction Monitoring process. Error: " + ex.Message);
                UpdateUserPresenceFlagValidity();

                Logger.Log.Info("User presence flag validity time updated.");

                return true;
            }

            uint? userIdleTimeMs = UserInteractionMonitoring.GetUserIdleTime();

            Logger.Log.Info($"User idle time: {userIdleTimeMs}");
            
            // A null idle time also counts as present. In either case the monitor is stopped on a
            // background task, so this method doesn't wait for it.
            if (userIdleTimeMs == null || userIdleTimeMs < ServiceManager.Service.GlobalConfig.UserInteractionMonitoringSettings.MaxAllowedUserIdleTime)
            {
                Task.Run(() =>
                {
                    UpdateUserPresenceFlagValidity();
                    Logger.Log.Info("User presence flag validity time updated.");
                    try
                    {
                        UserInteractionMonitoring.StopUserIneractionMonitoringProcess();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error("Failed to stop User Interaction Monitoring process. Error: " + ex.Message);
                    }
                });

                Logger.Log.Info("User presence guaranteed.");
                return true;
            }


            // The monitor is stopped here too, so a failed check doesn't leave the process
            // running.
            Task.Run(() =>
            {
                try
                {
                    UserInteractionMonitoring.StopUserIneractionMonitoringProcess();
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Failed to stop User Interaction Monitoring process. Error: " + ex.Message);
                }
            });

            Logger.Log.Info("User presence not guaranteed.");

            return false;
        }

        /// <summary>
        /// Forwards the command in BLE framing with the channel as hex without dashes. In OBR mode
        /// the OBR token is sent and no device ID; otherwise the paired device's ID is sent. The
        /// send is not awaited.
        /// </summary>
        private void OnCBORCommandReceived(CtapHid request)
        {
            string channelIdString = BitConverter.ToString(request.ChannelId).Replace("-", "");
            CtapBle bleRequest = request.ToFidoBle();
            // Incremented here, on the driver's read thread, before the background send, so a
            // reply can't arrive ahead of its ID.
            ushort requestID = ++_requestID;

            // OBR is checked first, so an active OBR session takes precedence over a paired
            // device.
            if (Utils.IsObrActive())
            {
                Task.Run(() => 
                _api.SocketIO.Send(new SocketRequest
                {
                    RequestID = requestID,
                    DeviceID = null,
                    Message = bleRequest.ToString(),
                    OBRToken = ServiceManager.Service.GlobalConfig.OBR.AccessToken,
                    ProximityID = _advertiser.advertisingDataHex,
                    ChannelID = channelIdString
                }, true));
            }
            else
            {
                Task.Run(() =>
                    _api.SocketIO.Send(new SocketRequest
                    {
                        RequestID = requestID,
                        DeviceID = ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID,
                        Message = bleRequest.ToString(),
                        OBRToken = null,
                        ProximityID = _advertiser.advertisingDataHex,
                        ChannelID = channelIdString
                    }, true));
            }
        }

        /// <summary>
        /// Runs on the socket's thread; it only stores the reply, and the timer picks it up on its
        /// next tick.
        /// </summary>
        private void SmartPhoneResponseReceived(object sender, SocketResponse? response)
        {
            Logger.Log.Info($"Smartphone response: {response}");

            // A null response also lands in the else branch, because its null RequestID never
            // equals _requestID.
            if (response?.RequestID == _requestID)
            {
                _response = response;
            }
            else
            {
                Logger.Log.Info($"Smartphone response ignored due to request id mismatch. Waiting for requst with id:{_requestID}");
                return;
            }

        }

        private CtapHid GetResponse()
        {
            if (_response == null)
            {
                return null;
            }

            // Checked again because _requestID can advance, for example through a cancel, between
            // storage and this tick; a stale reply is discarded.
            if (_response?.RequestID != _requestID)
            {
                _response = null;
                return null;
            }

            if (!String.IsNullOrEmpty(_response?.GetInfo))
            {
                // Replaces the cached GetInfo reply, so later GetInfo requests from the platform
                // are answered with the smartphone's own data.
                UpdateGetInfo(_response?.GetInfo);
            }

            CtapHid response = new CtapBle(_response?.Data).ToFidoCtapHid(_channelID);

            // Clearing it means each reply is sent to the platform only once.
            _response = null;
            return response;
        }

        /// <summary>
        /// Incrementing _requestID makes any late reply to the cancelled command fail the ID check
        /// in SmartPhoneResponseReceived and GetResponse.
        /// </summary>
        private void SendCancelToServer(CtapHid request)
        {
            ushort requestID = ++_requestID;
            Task.Run(() =>
            {
                Logger.Log.Info($"Sending cancel to the server. Task id: {_requestID}");

                // Errors are caught inside the task because nothing awaits it; a failed cancel is
                // only logged.
                try
                {
                    string channelIdString = BitConverter.ToString(request.ChannelId).Replace("-", "");

                    _api.SocketIO.Send(new SocketRequest
                    {
                        RequestID = requestID,
                        DeviceID = Utils.IsObrActive() ? null : ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID,
                        Message = CANCEL_REQUEST,
                        OBRToken = Utils.IsObrActive() ? ServiceManager.Service.GlobalConfig.OBR.AccessToken : null,
                        ProximityID = null,
                        ChannelID = channelIdString
                    }, false);
                }
                catch(Exception ex)
                {
                    Logger.Log.Error("Faild to send cancel to the server. Error: " + ex.Message);
                }
            });
        }

        #endregion
    }
}
