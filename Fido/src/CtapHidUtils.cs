using System;
using System.Security.Cryptography;
using PeterO.Cbor;

namespace Fido.CTAP
{
    public static class CtapHidUtils
    {
        public const byte Ping = 0x81;
        public const byte Msg = 0x83;
        public const byte Init = 0x86;
        public const byte Cbor = 0x90;
        public const byte Cancel = 0x91;
        public const byte Keepalive = 0xBB;
        public const byte Error = 0xBF;

        /// <summary>Options map key of authenticatorMakeCredential and authenticatorGetAssertion.</summary>
        private const int MakeCredentialOptionsKey = 7;
        private const int GetAssertionOptionsKey = 5;

        public enum PacketType
        {
            CBOR
        }

        /// <summary>
        /// &gt;= because AddData never adds past Length; a zero-length message is complete at once.
        /// </summary>
        public static bool IsPacketReceivedCompletely(CtapHid packet) => packet.ReceivedLength >= packet.Length;

        public static bool IsKeepAlivePacket(CtapHid packet) => packet.Command == Keepalive;

        public static bool IsInitPacket(CtapHid packet) => packet.Command == Init;

        public static bool IsCancelCommand(CtapHid packet) => packet.Command == Cancel;

        /// <summary>
        /// Requiring Length &gt; 0 guards the Data[0] read in IsCborCommand.
        /// </summary>
        public static bool IsCborPacket(CtapHid packet) => packet.Command == Cbor && packet.Length > 0;

        public static bool IsGetInfoPacket(CtapHid packet) => IsCborCommand(packet, CborSubCommands.GetInfo);

        public static bool IsMakeCredential(CtapHid packet) => IsCborCommand(packet, CborSubCommands.MakeCredential);

        public static bool IsGetAssertion(CtapHid packet) => IsCborCommand(packet, CborSubCommands.GetAssertion);

        public static bool IsClientPin(CtapHid packet) => IsCborCommand(packet, CborSubCommands.GetPinToken);

        private static bool IsCborCommand(CtapHid packet, CborSubCommands command)
        {
            return IsCborPacket(packet) && packet.Data[0] == (byte)command;
        }

        /// <summary>
        /// Whether the MakeCredential or GetAssertion request asks for user presence: its "up"
        /// option, which the specification defaults to true when absent.
        /// </summary>
        public static bool HasUP(CtapHid request, PacketType type)
        {
            byte[] data = request.Data;
            // The first byte is the command and the rest is the CBOR parameter map; empty Data
            // makes a negative array size and throws, and malformed CBOR throws in
            // DecodeFromBytes.
            byte[] cbor = new byte[data.Length - 1];
            Array.Copy(data, 1, cbor, 0, cbor.Length);
            CBORObject parameters = CBORObject.DecodeFromBytes(cbor);
            // Any command other than MakeCredential is read with the GetAssertion key.
            int optionsKey = data[0] == (byte)CborSubCommands.MakeCredential ? MakeCredentialOptionsKey : GetAssertionOptionsKey;
            CBORObject options = parameters.GetOrDefault(CBORObject.FromObject(optionsKey), null);
            if (options == null || !options.ContainsKey("up"))
            {
                return true;
            }
            // In PeterO.Cbor, AsBoolean gives false only for false, null and undefined, and true
            // for any other value.
            return options["up"].AsBoolean();
        }

        /// <summary>
        /// Answers CTAPHID_INIT on the request's channel: the 8-byte nonce echoed, a newly
        /// allocated channel id, CTAPHID protocol version 2, device version 1.0.0 and the
        /// capabilities CBOR and NMSG (no CTAP1 messages).
        /// </summary>
        public static CtapHid MakeInitResponse(CtapHid request)
        {
            byte[] data = new byte[17];
            // The request must carry at least the 8 nonce bytes, or the copy throws.
            Array.Copy(request.Data, data, 8);
            byte[] channelId = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(channelId);
            }
            Array.Copy(channelId, 0, data, 8, 4);
            data[12] = 2;
            data[13] = 1;
            data[14] = 0;
            data[15] = 0;
            data[16] = 0x04 | 0x08;
            // The answer goes on the channel the request came in on; the new channel id travels in
            // the payload. The 17 bytes fit in BCNTL, so BCNTH is 0.
            return new CtapHid(request.ChannelId, Init, 0, (byte)data.Length, data);
        }

        public static CtapHid MakeCborResponse(CtapStatusCode status, byte[] channelId)
        {
            // The answer carries only the status byte, so its length is 1.
            return new CtapHid(channelId, Cbor, 0, 1, new byte[] { (byte)status });
        }

        public static CtapHid MakeKeepalivePacket(byte[] channelId, KeepaliveType type)
        {
            return new CtapHid(channelId, Keepalive, 0, 1, new byte[] { (byte)type });
        }
    }
}
