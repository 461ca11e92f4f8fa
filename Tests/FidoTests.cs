using System.Linq;
using Fido.CTAP;
using Xunit;

namespace Tests
{
    public class FidoTests
    {
        private static readonly byte[] Channel = { 0x11, 0x22, 0x33, 0x44 };

        internal static CtapHid Request(byte[] channel, byte command, string payloadHex)
        {
            byte[] payload = Hex.ToBytes(payloadHex);
            // The length goes big-endian in two bytes, so 200 gives 0x00, 0xC8.
            return new CtapHid(channel, command, (byte)(payload.Length >> 8), (byte)payload.Length, payload);
        }

        // authenticatorMakeCredential: clientDataHash, rp, user, pubKeyCredParams, then the options given.
        internal static string MakeCredential(byte hashByte, string options = "")
        {
            // The map header counts four entries, or five when an options entry is appended. The
            // hash is 32 copies of hashByte.
            return "01" + (options == "" ? "a4" : "a5") + "015820" + string.Concat(Enumerable.Repeat(hashByte.ToString("x2"), 32)) +
                "02a16269646b6578616d706c652e636f6d03a26269644101646e616d6561750481a263616c672664747970656a7075626c69632d6b6579" + options;
        }

        [Fact]
        public void ALongRequestReassemblesAndIsCompleteOnlyWhenAllBytesArrived()
        {
            CtapHid sent = Request(Channel, CtapHidUtils.Cbor, MakeCredential(0x11));
            byte[][] packets = sent.ToPackets();
            // The request is longer than the 57 payload bytes of the first report, so it needs one
            // continuation.
            Assert.Equal(2, packets.Length);

            var received = new CtapHid(packets[0]);
            Assert.False(CtapHidUtils.IsPacketReceivedCompletely(received));
            received.Append(packets[1]);

            Assert.True(CtapHidUtils.IsPacketReceivedCompletely(received));
            Assert.Equal(sent.Data, received.Data);
            Assert.Equal(Channel, received.ChannelId);
        }

        [Fact]
        public void ToPacketsSplitsIntoReportsWithSequenceNumbers()
        {
            CtapHid response = Request(Channel, CtapHidUtils.Cbor, string.Concat(Enumerable.Range(0, 200).Select(i => ((byte)i).ToString("x2"))));

            byte[][] packets = response.ToPackets();

            // The first report has 4 channel bytes, a command byte and two length bytes, which
            // leaves 57 payload bytes. Each continuation has 4 channel bytes and a sequence
            // number, which leaves 59. Since 200 = 57 + 59 + 59 + 25, four reports are needed.
            Assert.Equal(4, packets.Length);
            Assert.All(packets, p => Assert.Equal(64, p.Length));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x90, 0x00, 200 }, packets[0].Take(7));
            Assert.Equal(new byte[] { 0, 1, 2 }, packets.Skip(1).Select(p => p[4]));
            // The first continuation resumes at payload byte 57, whose value is 57.
            Assert.Equal(57, packets[1][5]);
            // The last payload byte, 199, sits at offset 5 + 25 - 1 = 29 of the fourth report.
            Assert.Equal(199, packets[3][5 + 200 - 57 - 59 - 59 - 1]);
        }

        [Fact]
        public void HidToBleAndBackKeepsThePayload()
        {
            CtapHid request = Request(Channel, CtapHidUtils.Cbor, MakeCredential(0x22));

            CtapBle ble = new CtapBle(request.ToFidoBle().ToString());
            CtapHid back = ble.ToFidoCtapHid(new byte[] { 1, 2, 3, 4 });

            Assert.Equal(CtapBle.Msg, ble.Command);
            // The frame opens with the command byte, then a big-endian length 0x005c = 92 (the
            // request payload size), then the payload's first byte, 01.
            Assert.StartsWith("83005c01", request.ToFidoBle().ToString());
            Assert.Equal(request.Data, back.Data);
            Assert.Equal(CtapHidUtils.Cbor, back.Command);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, back.ChannelId);
        }

        [Fact]
        public void TheChecksRecognizeEachRequest()
        {
            CtapHid init = Request(Channel, CtapHidUtils.Init, "0102030405060708");
            CtapHid getInfo = Request(Channel, CtapHidUtils.Cbor, "04");
            CtapHid makeCredential = Request(Channel, CtapHidUtils.Cbor, MakeCredential(0x11));
            CtapHid getAssertion = Request(Channel, CtapHidUtils.Cbor, "02a2016b6578616d706c652e636f6d025820" + new string('3', 64));
            CtapHid clientPin = Request(Channel, CtapHidUtils.Cbor, "06a2010102 02".Replace(" ", ""));
            CtapHid cancel = Request(Channel, CtapHidUtils.Cancel, "");
            CtapHid keepalive = CtapHidUtils.MakeKeepalivePacket(Channel, KeepaliveType.UserPresence);

            Assert.True(CtapHidUtils.IsInitPacket(init));
            Assert.True(CtapHidUtils.IsGetInfoPacket(getInfo));
            Assert.True(CtapHidUtils.IsMakeCredential(makeCredential) && !CtapHidUtils.IsGetAssertion(makeCredential));
            Assert.True(CtapHidUtils.IsGetAssertion(getAssertion) && !CtapHidUtils.IsMakeCredential(getAssertion));
            Assert.True(CtapHidUtils.IsClientPin(clientPin));
            Assert.True(CtapHidUtils.IsCancelCommand(cancel) && !CtapHidUtils.IsCborPacket(cancel));
            Assert.True(CtapHidUtils.IsKeepAlivePacket(keepalive));
            Assert.Equal(new byte[] { 0x02 }, keepalive.Data);
            Assert.False(CtapHidUtils.IsCborPacket(init) || CtapHidUtils.IsGetInfoPacket(makeCredential));
        }

        [Fact]
        public void InitResponseEchoesTheNonceWithANewChannel()
        {
            // Sent on the all-ones channel. The reply stays on that channel and carries the new
            // channel in data bytes 8 to 11.
            CtapHid response = CtapHidUtils.MakeInitResponse(Request(new byte[] { 0xff, 0xff, 0xff, 0xff }, CtapHidUtils.Init, "0102030405060708"));

            Assert.Equal(new byte[] { 0xff, 0xff, 0xff, 0xff }, response.ChannelId);
            Assert.Equal(17, response.Data.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, response.Data.Take(8));
            Assert.NotEqual(new byte[] { 0xff, 0xff, 0xff, 0xff }, response.Data.Skip(8).Take(4));
            Assert.Equal(2, response.Data[12]);
        }

        [Fact]
        public void HasUPReadsTheUpOptionWhichDefaultsToTrue()
        {
            Assert.True(CtapHidUtils.HasUP(Request(Channel, CtapHidUtils.Cbor, MakeCredential(0x11)), CtapHidUtils.PacketType.CBOR));
            // With no options entry, up defaults to true. The options appended here turn it off,
            // first for makeCredential and then for getAssertion.
            Assert.False(CtapHidUtils.HasUP(Request(Channel, CtapHidUtils.Cbor, MakeCredential(0x11, "07a1627570f4")), CtapHidUtils.PacketType.CBOR));
            Assert.False(CtapHidUtils.HasUP(Request(Channel, CtapHidUtils.Cbor, "02a3016b6578616d706c652e636f6d025820" + new string('3', 64) + "05a1627570f4"), CtapHidUtils.PacketType.CBOR));
        }
    }
}
