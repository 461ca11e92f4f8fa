/*
 * Publishes a Bluetooth LE advertisement with one manufacturer-data entry whose payload is a fixed
 * prefix plus fresh random text. Start builds the payload, starts the publisher and arms a
 * watchdog timer. When the watchdog elapses, or Stop is called, the publisher is stopped and
 * replaced. The _isAdvertising flag decides whether Start rebuilds everything or only re-arms the
 * watchdog.
 */
using System;
using System.Text;
using System.Timers;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using Logger;
using Timer = System.Timers.Timer;


namespace BluetoothHandler
{
    public class Advertiser
    {
        private BluetoothLEAdvertisementPublisher publisher = new BluetoothLEAdvertisementPublisher();
        public BluetoothLEManufacturerData manufacturerData = new BluetoothLEManufacturerData();

        private string _advertisingData;
        private Timer _advertisingWatchDogTimer;
        private Timer _advertisingDataGeneratorTimer;

        public string advertisingDataHex;

        private bool _isAdvertising;

        public Advertiser()
        {
            _advertisingWatchDogTimer = new Timer();
            _advertisingDataGeneratorTimer = new Timer();

            _advertisingWatchDogTimer.Elapsed += new ElapsedEventHandler(OnAdvertisingTimeExceeded);
            _advertisingDataGeneratorTimer.Elapsed += new ElapsedEventHandler(OnAdvertisingDataGeneratorTimerTimeout);
        }


        private void OnAdvertisingTimeExceeded(object sender, EventArgs args)
        {
            // System.Timers.Timer repeats by default, so it is stopped first to end advertising
            // once per Start.
            _advertisingWatchDogTimer.Stop();
            publisher.Stop();
            _isAdvertising = false;
            publisher = new BluetoothLEAdvertisementPublisher();
            Log.Info("Bluetooth advertising stopped.");
        }

        private void OnAdvertisingDataGeneratorTimerTimeout(object sender, EventArgs args)
        {
            _advertisingWatchDogTimer.Stop();
            Log.Info("Bluetooth advertising stopped.");
        }

        public void GenerateNewAdvertisingData()
        {
            // 6 random bytes become 12 hex characters, so the text is 20 characters and
            // advertisingDataHex is 40 hex digits.
            _advertisingData = "LandeVan" + Utils.GenerateRandomData(6);

            var sb = new StringBuilder(_advertisingData.Length);
            foreach (byte b in Encoding.Default.GetBytes(_advertisingData))
            {
                sb.AppendFormat("{0:x2}", b);
            }

            advertisingDataHex = sb.ToString();
        }

        public void Stop()
        {
            _advertisingWatchDogTimer.Stop();
            publisher.Stop();
            _isAdvertising = false;
            publisher = new BluetoothLEAdvertisementPublisher();
            Log.Info("Bluetooth advertising stopped.");
        }

        public void Start(ushort advertisingTimeMs)
        {
            // While advertising, the payload is kept and only the countdown restarts with the new
            // time.
            if (_isAdvertising)
            {
                _advertisingWatchDogTimer.Stop();
                _advertisingWatchDogTimer.Interval = advertisingTimeMs;
                _advertisingWatchDogTimer.Start();
                return;
            }

            // The previous entry is removed so the advertisement never holds two manufacturer-data
            // entries.
            publisher.Advertisement.ManufacturerData.Remove(manufacturerData);
            manufacturerData = new BluetoothLEManufacturerData();

            manufacturerData.CompanyId = 0x4944;
            var writer = new DataWriter();
            GenerateNewAdvertisingData();
            string customReadingText = "1111" + _advertisingData;
            // With DataWriter's default UTF-8 encoding, 4 + 20 ASCII characters give a 24-byte
            // payload.
            writer.WriteString(customReadingText);

            manufacturerData.Data = writer.DetachBuffer();
            publisher.Advertisement.ManufacturerData.Add(manufacturerData);
            publisher.Start();
            _isAdvertising = true;

            // The ushort parameter caps the time at 65535 ms, and a value of 0 makes the Interval
            // setter throw.
            _advertisingWatchDogTimer.Interval = advertisingTimeMs;
            _advertisingWatchDogTimer.Start();

            Log.Info("Started bluetooth advertising for proximity.");
        }

    }
}
