using System;

namespace Fido.CTAP
{
    /// <summary>
    /// A CTAP over BLE frame: CMD, HLEN, LLEN, data. MSG carries CTAP requests and answers.
    /// </summary>
    public class CtapBle
    {
        public const byte Ping = 0x81;
        public const byte Keepalive = 0x82;
        public const byte Msg = 0x83;
        public const byte Cancel = 0xBE;
        public const byte Error = 0xBF;

        public byte Command { get; }
        public byte[] Data { get; }

        /// <summary>
        /// Reads a frame from its hex form; the data is the LLEN bytes after the header.
        /// </summary>
        public CtapBle(string hex)
        {
            byte[] frame = Hex.ToBytes(hex);
            Command = frame[0];
            int length = (frame[1] << 8) | frame[2];
            Data = new byte[length];
            Array.Copy(frame, 3, Data, 0, length);
        }

        public CtapBle(byte command, byte[] data)
        {
            Command = command;
            Data = data;
        }

        /// <summary>
        /// The same message as CTAPHID on the given channel; a MSG answer becomes a CTAPHID_CBOR
        /// response.
        /// </summary>
        public CtapHid ToFidoCtapHid(byte[] channelId)
        {
            return new CtapHid(channelId, ToHidCommand(Command), (byte)(Data.Length >> 8), (byte)Data.Length, Data);
        }

        private static byte ToHidCommand(byte bleCommand)
        {
            switch (bleCommand)
            {
                case Cancel: return CtapHidUtils.Cancel;
                case Keepalive: return CtapHidUtils.Keepalive;
                case Ping: return CtapHidUtils.Ping;
                case Error: return CtapHidUtils.Error;
                default: return CtapHidUtils.Cbor;
            }
        }

        public override string ToString()
        {
            return Command.ToString("x2") + Data.Length.ToString("x4") + Hex.FromBytes(Data);
        }
    }
}
