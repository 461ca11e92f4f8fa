using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using BluetoothHandler;
using Xunit;

namespace Tests
{
    public class AdvertiserTests
    {
        private static string Payload(Advertiser advertiser)
        {
            return Encoding.UTF8.GetString(advertiser.manufacturerData.Data.ToArray());
        }

        [Fact]
        public void EachStartAfterAStopCarriesANewIdentifier()
        {
            var advertiser = new Advertiser();
            advertiser.Start(1000);
            string first = Payload(advertiser);
            advertiser.Stop();
            advertiser.Start(1000);
            string second = Payload(advertiser);
            advertiser.Stop();

            // The identifier is 12 lowercase hex digits after a fixed prefix.
            Assert.Matches("^1111LandeVan[0-9a-f]{12}$", first);
            Assert.Matches("^1111LandeVan[0-9a-f]{12}$", second);
            Assert.NotEqual(first, second);
            Assert.Equal(0x4944, advertiser.manufacturerData.CompanyId);
            // advertisingDataHex holds the payload without its first four characters, as lowercase
            // hex of the ASCII bytes.
            Assert.Equal(System.BitConverter.ToString(Encoding.ASCII.GetBytes(second.Substring(4))).Replace("-", "").ToLower(), advertiser.advertisingDataHex);
        }

        [Fact]
        public void ARepeatStartWhileAdvertisingKeepsTheIdentifier()
        {
            var advertiser = new Advertiser();
            advertiser.Start(1000);
            string first = advertiser.advertisingDataHex;
            advertiser.Start(1000);

            Assert.Equal(first, advertiser.advertisingDataHex);
            advertiser.Stop();
        }

        [Fact]
        public void TheWatchdogEndsTheAdvertising()
        {
            var advertiser = new Advertiser();
            advertiser.Start(50);
            string first = advertiser.advertisingDataHex;
            // A 50 ms limit and a 500 ms sleep let the watchdog stop the advertising, so the next
            // Start draws a new identifier.
            Thread.Sleep(500);
            advertiser.Start(1000);

            Assert.NotEqual(first, advertiser.advertisingDataHex);
            advertiser.Stop();
        }
    }
}
