using ServerApi;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The pairing server's client against the server stand-in.
    /// </summary>
    [Collection("Service")]
    public class ServerApiTests
    {
        [Fact]
        public void AScannedLinkPairsThePhoneUntilItIsUnpaired()
        {
            string token = new Api(ServiceFixture.ServerAddress, "", false, null).InitRequest("1.0.0").Token;
            var api = new Api(ServiceFixture.ServerAddress, token, false, null);
            Assert.Null(api.GetLastPairedDevice());

            string deviceId = ServiceFixture.Post("/phone/scan", new { Link = api.GetNewQrCode(), Model = "Pixel 9", Name = "Ann" })["DeviceID"];

            Assert.Equal("Pixel 9", api.GetLastPairedDevice()?.Model);
            Assert.Equal(deviceId, api.GetLastPairedDevice()?.Id);
            Assert.True(api.IsDevicePaired(deviceId));

            // After unpairing, neither the paired check nor the last paired device may still
            // report the phone.
            ServiceFixture.Post("/phone/unpair", new { DeviceID = deviceId });
            Assert.False(api.IsDevicePaired(deviceId));
            Assert.Null(api.GetLastPairedDevice());
        }
    }
}
