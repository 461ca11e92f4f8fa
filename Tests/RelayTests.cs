using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Fido.CTAP;
using GrpcClients;
using Xunit;
using static Tests.FidoTests;

namespace Tests
{
    /// <summary>
    /// The FIDO relay through the service as its Main joins it: requests from the driver stand-in,
    /// through the server stand-in to the phone and back. The first test finds the socket down,
    /// as the service starts it.
    /// </summary>
    [Collection("Service")]
    [TestCaseOrderer("Tests.DeclarationOrderer", "Tests")]
    public class RelayTests
    {
        private static readonly byte[] Broadcast = { 0xff, 0xff, 0xff, 0xff };
        private readonly ServiceFixture _service;

        /// <summary>
        /// xUnit builds a new instance per test. Draining here keeps another test's late answers
        /// out of NextAnswer.
        /// </summary>
        public RelayTests(ServiceFixture service)
        {
            _service = service;
            while (_service.Driver.Received.TryTake(out _)) { }
        }

        private void Pair(string deviceId)
        {
            // OBR is switched off so that only the paired phone decides where a request goes.
            ServiceManagerGrpcApi.DisableOBR();
            ServiceManagerGrpcApi.UpdateDeviceInfo(new ServiceManagerGRPC.Device { DeviceID = deviceId, Model = "Pixel", Name = "Ann" });
        }

        private CtapHid Init()
        {
            _service.Driver.Send(Request(Broadcast, CtapHidUtils.Init, "0102030405060708"));
            // Null means no answer within 1.5 s, which is what an ignored Init looks like.
            return _service.NextAnswer(1500);
        }

        /// <summary>Sends Init until it is answered, so the socket is up; the channel it gives.</summary>
        private byte[] Channel()
        {
            CtapHid init = null;
            // Each try waits up to 1.5 s. Until fails the test after its default 15 s.
            ServiceFixture.Until(() => (init = Init()) != null);
            return init.Data.Skip(8).Take(4).ToArray();
        }

        [Fact]
        public void InitGetInfoAndMakeCredentialGoThroughThePhone()
        {
            Pair(ServiceFixture.PairPhone("Pixel"));

            // The devcon state file was deleted, so the pipes start down and the first Init goes
            // unanswered. That only holds for the first test, hence the declaration orderer.
            Assert.Null(Init());
            CtapHid init = Init();
            // Hex layout: 4 channel bytes, 1 command byte and 2 length bytes make 14 characters.
            // The data's first 8 bytes echo the nonce.
            Assert.Equal("0102030405060708", init.ToString().Substring(14, 16));
            // The new channel follows the 8-byte nonce in the Init data.
            byte[] channel = init.Data.Skip(8).Take(4).ToArray();

            _service.Driver.Send(Request(channel, CtapHidUtils.Cbor, "04"));
            CtapHid getInfo = _service.NextAnswer();
            Assert.Equal(channel, getInfo.ChannelId);
            Assert.StartsWith("00a501", getInfo.ToString().Substring(14));

            string makeCredential = MakeCredential(0x11);
            _service.Driver.Send(Request(channel, CtapHidUtils.Cbor, makeCredential));
            // The keepalive must arrive before the answer. Take blocks until it comes.
            CtapHid keepalive = _service.Driver.Received.Take();
            CtapHid answer = _service.NextAnswer();

            Assert.Equal(CtapHidUtils.MakeKeepalivePacket(channel, KeepaliveType.UserPresence).ToString(), keepalive.ToString());
            Assert.Equal(channel, answer.ChannelId);
            Assert.Equal(CtapHidUtils.Cbor, answer.Command);
            // The expected data is the request payload with its first byte replaced by 00.
            Assert.Equal("00" + makeCredential.Substring(2), answer.ToString().Substring(14));
        }

        [Fact]
        public void InitIsIgnoredWhenNothingIsPairedAndOBRIsOff()
        {
            Pair(ServiceFixture.PairPhone("Pixel"));
            // Waits for the socket to be up, so the null below comes from the unpairing and not
            // from a down socket.
            Channel();
            Pair("null");

            Assert.Null(Init());
        }

        [Fact]
        public void WithOBRAndNoPairedPhoneARequestGoesToThePhoneWithTheOBRToken()
        {
            // The server knows this phone, but the service's config has none paired, so only OBR
            // can route the request.
            ServiceFixture.PairPhone("Pixel");
            Pair("null");
            ServiceManagerGrpcApi.EnableOBR("obr-token", "ann");
            byte[] channel = Channel();

            _service.Driver.Send(Request(channel, CtapHidUtils.Cbor, MakeCredential(0x33)));

            Assert.Equal("00" + MakeCredential(0x33).Substring(2), _service.NextAnswer().ToString().Substring(14));

            _service.Driver.Send(Request(channel, CtapHidUtils.Cancel, ""));
            Assert.EndsWith("9000012d", _service.NextAnswer().ToString());
            ServiceFixture.Until(() => _service.ServerLog.Any(line => line != null && line.Contains(" BE0000 ") && line.Contains("OBR obr-token: delivered")), 3000);
            ServiceManagerGrpcApi.DisableOBR();
        }

        [Fact]
        public void AfterARelayedRequestGetInfoAnswersWithThePhonesGetInfo()
        {
            Pair(ServiceFixture.PairPhone("Pixel"));
            byte[] channel = Channel();
            _service.Driver.Send(Request(channel, CtapHidUtils.Cbor, MakeCredential(0x11)));
            Assert.NotNull(_service.NextAnswer());

            _service.Driver.Send(Request(channel, CtapHidUtils.Cbor, "04"));

            // Looks for the ASCII text "clientPin" in the hex of the answer. It must appear only
            // once the phone's GetInfo has been seen.
            Assert.Contains(Hex.FromBytes(Encoding.ASCII.GetBytes("clientPin")), _service.NextAnswer().ToString());
        }

        [Fact]
        public void CancelAndUnknownCommandsAreAnsweredWithTheirStatus()
        {
            Pair(ServiceFixture.PairPhone("Pixel"));
            // This channel was never handed out by Init, yet both commands must still be answered
            // on it.
            byte[] channel = { 1, 2, 3, 4 };

            _service.Driver.Send(Request(channel, CtapHidUtils.Cancel, ""));
            Assert.Equal("010203049000012d", _service.NextAnswer().ToString());

            _service.Driver.Send(Request(channel, CtapHidUtils.Msg, "00010300"));
            Assert.Equal("0102030490000101", _service.NextAnswer().ToString());
        }

        [Fact]
        public void ARequestThatIsNotDeliveredIsDenied()
        {
            // The server has no such device, so delivery fails and the service must answer with a
            // denial.
            Pair("a-phone-the-server-does-not-know");

            _service.Driver.Send(Request(new byte[] { 1, 2, 3, 5 }, CtapHidUtils.Cbor, "02a2016b6578616d706c652e636f6d025820" + new string('3', 64)));

            Assert.Equal("0102030590000127", _service.NextAnswer().ToString());
        }

        [Fact]
        public void AnAnswerToAnOlderRequestIsDropped()
        {
            Pair(ServiceFixture.PairPhone("Pixel"));
            byte[] channel = { 1, 2, 3, 6 };

            _service.Driver.Send(Request(channel, CtapHidUtils.Cbor, MakeCredential(0x11)));
            // The pauses let the service see three separate requests in this order.
            Thread.Sleep(100);
            _service.Driver.Send(Request(channel, CtapHidUtils.Cancel, ""));
            Thread.Sleep(100);
            _service.Driver.Send(Request(channel, CtapHidUtils.Cbor, MakeCredential(0x22)));

            Assert.Equal("010203069000012d", _service.NextAnswer().ToString());
            Assert.Equal("00" + MakeCredential(0x22).Substring(2), _service.NextAnswer().ToString().Substring(14));
            // The first request's answer must never reach the driver, even late.
            Assert.Null(_service.NextAnswer(1000));
        }

        [Fact]
        public void AfterSuspendAndResumeTheServiceReconnectsAndRelaysAgain()
        {
            Pair(ServiceFixture.PairPhone("Pixel"));
            string state = Path.Combine(ServiceFixture.Bin, "Scripts", "devcon.state");

            File.WriteAllText(Path.Combine(ServiceFixture.Bin, "Win32_PowerManagementEvent"), "4");
            ServiceFixture.Until(() => File.ReadAllText(state).Trim() == "disabled");
            File.WriteAllText(Path.Combine(ServiceFixture.Bin, "Win32_PowerManagementEvent"), "7");
            ServiceFixture.Until(() => File.ReadAllText(state).Trim() == "enabled");

            // Disabling the device disposed the driver's pipes, so Send can throw until the
            // service reconnects. This allows up to 20 s.
            ServiceFixture.Until(() =>
            {
                try
                {
                    return Init() != null;
                }
                catch (System.ObjectDisposedException)
                {
                    return false; // the service has not reconnected the new pipes yet
                }
            }, 20000);
        }
    }
}
