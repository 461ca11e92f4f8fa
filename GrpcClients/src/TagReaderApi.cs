using Logger;
using System;
using System.Collections.Generic;
using System.Threading;

using TagReaderGRPC;
using System.Timers;

namespace GrpcClients
{
    public class TagReaderApi
    {

        private const string GRPC_SERVER_ADDRESS = "127.0.0.1:8337";


        /// <summary>
        /// Read only once, when the constructor sets the timer interval. It is declared above
        /// s_instance, so it already holds 2000 when that static initializer runs. Assigning it
        /// later does not change the timer; ChangeWatchDogTimeout does.
        /// </summary>
        public static ushort WATCHDOG_TIMER_TIMEOUT_MS = 2000;

        private static TagReaderApi s_instance = new TagReaderApi();
        
        private TagReader.TagReaderClient _rpcClient;

        /// <summary>
        /// Last ID read successfully; null after a watchdog timeout or Reset.
        /// </summary>
        private string _tagID;

        private System.Timers.Timer _timer;

        public static event EventHandler CacheClearedEventHandler;

        /// <summary>
        /// Serializes Read, so concurrent callers do not interleave the service call and the cache
        /// update.
        /// </summary>
        private Mutex _mutex;
        
        private TagReaderApi()
        {
            Grpc.Core.Channel channel = new Grpc.Core.Channel(GRPC_SERVER_ADDRESS, Grpc.Core.ChannelCredentials.Insecure);

            _rpcClient = new TagReader.TagReaderClient(channel);

            _timer = new System.Timers.Timer();
            _timer.Elapsed += OnTimerTimeOut;
            _timer.Interval = WATCHDOG_TIMER_TIMEOUT_MS;

            _mutex = new Mutex();
        }

        /// <summary>
        /// Returns the reply message as the tag ID on success. On failure it throws with the
        /// service's message, and Read catches that exception.
        /// </summary>
        private string _ReadTagID()
        {
            var result = _rpcClient.Read(new Empty());
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }

            return result.Message;
        }

        private string _ReadTagIDFromApi(string apiName)
        {

            var result = _rpcClient.ReadFromAPI(new ReadApiRequest
            {
                ApiName = apiName
            });

            if (!result.Success)
            {
                throw new Exception(result.Message);
            }

            return result.Message;
        }

        /// <summary>
        /// Stops the timer before changing the interval, so the new timeout takes effect only after
        /// StartWatchDog. Example: ChangeWatchDogTimeout(5000) then StartWatchDog() clears the
        /// cache 5 seconds later unless ResetWatchDog is called first.
        /// </summary>
        public static void ChangeWatchDogTimeout(ushort timeout_ms)
        {

            if (s_instance._timer != null)
            {
                s_instance._timer.Stop();
            }
            s_instance._timer.Interval = timeout_ms;
        }

        /// <summary>
        /// Runs on a timer thread. Stopping here makes the timer fire once per start even though it
        /// auto-resets, and the event passes this instance as sender.
        /// </summary>
        private void OnTimerTimeOut(Object source, ElapsedEventArgs e)
        {
            Log.Debug("[TagReaderApi.OnTimerTimeOut] WatchDogTimedOut invalidating tagID");
            _tagID = null;
            _timer.Stop();

            CacheClearedEventHandler?.Invoke(this, null);
        }

        /// <summary>
        /// Restarts only when the timer is armed, so calling it while stopped does nothing and
        /// cannot start the watchdog. Stop then Start makes the full interval count again from now.
        /// </summary>
        public static void ResetWatchDog()
        {
            if (s_instance._timer.Enabled)
            {
                s_instance._timer.Stop();
                s_instance._timer.Start();
            }

        }
        public static void StopWatchDog()
        {
            s_instance._timer.Stop();
        }

        /// <summary>
        /// Stops first, so a timer that is already running also gets a fresh full interval.
        /// </summary>
        public static void StartWatchDog()
        {
            s_instance._timer.Stop();
            s_instance._timer.Start();
        }

        public static string Read()
        {
            string tagID;
            s_instance._mutex.WaitOne();

            try
            {
                // Assigns the cache and the local result together, so the caller gets the value
                // that is now cached.
                tagID = s_instance._tagID = s_instance._ReadTagID();
                Log.Info($"[TagReaderApi.Read] {s_instance._tagID}");

            }catch(Exception ex)
            {
                Log.Error($"[TagReaderApi.Read] {ex}");
                // Falls back to the previous ID, which is null if nothing was read yet or the
                // watchdog has cleared it.
                tagID = s_instance._tagID;
            }
            finally
            {
                // Released in finally, so a failing read does not leave the mutex held.
                s_instance._mutex.ReleaseMutex();
            }

            return tagID;
        }




        public class ConnectedDevices
        {
            public string ApiName;
            public List<string> Devices;


            public ConnectedDevices()
            {
                Devices = new List<string>();
            }
        }

        /// <summary>
        /// Copies each protobuf entry's ApiName and device strings into a new object, keeping their
        /// order; an empty input gives an empty array.
        /// </summary>
        private ConnectedDevices[] _ProtoBufDevicesToConnectedDevices(ConnectedDevice[] devices)
        {
            var list = new List<ConnectedDevices>();

            foreach(var device in devices)
            {
                var convert = new ConnectedDevices();
                convert.ApiName = device.ApiName;

                foreach(var d in device.Devices)
                {
                    convert.Devices.Add(d);
                }

                list.Add(convert);
            }


            return list.ToArray();
        }


        public struct APIName
        {
            public const string PCPROXAPI = "PcProxApi";
            public const string ACSAPI = "AcsApi";
        }


        /// <summary>
        /// Blocking call; the repeated field is copied into an array only to feed the converter.
        /// </summary>
        public ConnectedDevices[] _GetStatus()
        {

            var list = new List<ConnectedDevice>();

            var result = _rpcClient.GetStatus(new Empty());

            foreach(var e in result.ConnectedDevices)
            {
                list.Add(e);
            }
            
            return _ProtoBufDevicesToConnectedDevices(list.ToArray());
        }

        public static ConnectedDevices[] GetStatus()
        {
            return s_instance._GetStatus();
        }


        /// <summary>
        /// Clears the cache immediately without touching the timer, and raises the event with a
        /// null sender.
        /// </summary>
        public static void Reset()
        {
            s_instance._tagID = null;

            CacheClearedEventHandler?.Invoke(null, null);
        }

        /// <summary>
        /// An empty string counts as no cached ID, the same as null.
        /// </summary>
        public static bool HasCachedID()
        {
            return !String.IsNullOrEmpty(s_instance._tagID);
        }
    }
}
