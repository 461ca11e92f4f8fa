// Stand-in for Windows.Devices.Bluetooth.Advertisement (WinRT): no radio here, so the publisher
// logs the manufacturer data it would advertise. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public class BluetoothLEAdvertisementPublisher
    {
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();

        public void Start()
        {
            foreach (var data in Advertisement.ManufacturerData)
            {
                Logger.Log.Info($"[BLE stand-in] advertising company id 0x{data.CompanyId:x4}, manufacturer data {BitConverter.ToString(data.Data.ToArray()).Replace("-", "")}");
            }
        }

        public void Stop()
        {
            Logger.Log.Info("[BLE stand-in] advertising stopped");
        }
    }
}
