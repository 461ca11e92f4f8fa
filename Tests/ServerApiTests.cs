using System.Collections.Concurrent;
using System.Net;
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
        private static Api Register(out string token)
        {
            token = new Api(ServiceFixture.ServerAddress, "", false, null).InitRequest("1.0.0").Token;
            return new Api(ServiceFixture.ServerAddress, token, false, null);
        }

        [Fact]
        public void EachRegistrationGetsANewAppIdAndToken()
        {
            var api = new Api(ServiceFixture.ServerAddress, "", false, null);
            InitResponse first = api.InitRequest("1.0.0");
            InitResponse second = api.InitRequest("1.0.0");

            Assert.False(string.IsNullOrEmpty(first.AppID));
            Assert.NotEqual(first.Token, second.Token);
        }

        [Fact]
        public void AScannedLinkPairsThePhoneUntilItIsUnpaired()
        {
            Api api = Register(out _);
            Assert.Null(api.GetLastPairedDevice());

            string link = api.GetNewQrCode();
            string deviceId = ServiceFixture.Post("/phone/scan", new { Link = link, Model = "Pixel 9", Name = "Ann" })["DeviceID"];

            Assert.Equal("Pixel 9", api.GetLastPairedDevice()?.Model);
            Assert.Equal(deviceId, api.GetLastPairedDevice()?.Id);
            Assert.True(api.IsDevicePaired(deviceId));
            Assert.Throws<WebException>(() => ServiceFixture.Post("/phone/scan", new { Link = link, Model = "Other", Name = "Eve" }));

            ServiceFixture.Post("/phone/unpair", new { DeviceID = deviceId });
            Assert.False(api.IsDevicePaired(deviceId));
            Assert.Null(api.GetLastPairedDevice());
        }

        [Fact]
        public void ASocketRequestIsDeliveredAndAnsweredOrRefused()
        {
            Api api = Register(out string token);
            string deviceId = ServiceFixture.Post("/phone/scan", new { Link = api.GetNewQrCode(), Model = "Pixel", Name = "Ann" })["DeviceID"];
            var socket = new SocketIO(ServiceFixture.ServerAddress, token, null);
            var deliveries = new BlockingCollection<bool>();
            var answers = new BlockingCollection<SocketResponse?>();
            socket.RequestDeliveryEventHandler += (sender, delivered) => deliveries.Add(delivered);
            socket.SocketResponseReadyEventHandler += (sender, response) => answers.Add(response);
            socket.Connect(deviceId, false);
            Assert.True(socket.IsConnected());

            socket.Send(new SocketRequest { RequestID = 7, DeviceID = deviceId, Message = "830004" + "02a10101", ChannelID = "01020304" }, true);
            Assert.True(deliveries.TryTake(out bool delivered, 5000) && delivered);
            Assert.True(answers.TryTake(out SocketResponse? answer, 5000));
            Assert.Equal(7, answer.Value.RequestID);
            Assert.Equal("83000400a10101", answer.Value.Data);

            socket.Send(new SocketRequest { RequestID = 8, DeviceID = "unknown", Message = "830001" + "04" }, true);
            Assert.True(deliveries.TryTake(out delivered, 5000));
            Assert.False(delivered);
            socket.Disconnect();
        }
    }
}
