using System;
using System.Collections.Generic;

namespace Fido.CTAP
{
    /// <summary>
    /// A CTAPHID message, framed in 64-byte reports: an initialization packet (CID, CMD with bit 7
    /// set, BCNTH, BCNTL, 57 data bytes) followed by continuation packets (CID, SEQ, 59 data bytes).
    /// </summary>
    public class CtapHid
    {
        public const int PacketSize = 64;
        private const int InitDataSize = PacketSize - 7;
        private const int ContDataSize = PacketSize - 5;

        private readonly List<byte> _data;

        public byte[] ChannelId { get; set; }
        public byte Command { get; }
        /// <summary>The payload length announced in BCNTH and BCNTL.</summary>
        public int Length { get; }
        public byte[] Data => _data.ToArray();
        public int ReceivedLength => _data.Count;

        /// <summary>
        /// Starts a message from its initialization packet; continuation packets follow through
        /// Append.
        /// </summary>
        public CtapHid(byte[] firstPacket)
        {
            ChannelId = new byte[] { firstPacket[0], firstPacket[1], firstPacket[2], firstPacket[3] };
            Command = firstPacket[4];
            Length = (firstPacket[5] << 8) | firstPacket[6];
            _data = new List<byte>();
            AddData(firstPacket, 7);
        }

        public CtapHid(byte[] channelId, byte cmd, byte bcnth, byte bcntl, byte[] data)
        {
            ChannelId = channelId;
            Command = cmd;
            Length = (bcnth << 8) | bcntl;
            _data = new List<byte>(data);
        }

        /// <summary>
        /// Adds the data of a continuation packet; bytes past the announced length are padding.
        /// </summary>
        public void Append(byte[] nextPacket)
        {
            AddData(nextPacket, 5);
        }

        private void AddData(byte[] packet, int offset)
        {
            int count = Math.Min(packet.Length - offset, Length - _data.Count);
            for (int i = 0; i < count; i++)
            {
                _data.Add(packet[offset + i]);
            }
        }

        /// <summary>
        /// Splits the message into 64-byte reports, continuation sequence numbers counting from 0.
        /// </summary>
        public byte[][] ToPackets()
        {
            byte[] data = Data;
            var packets = new List<byte[]>();

            byte[] packet = new byte[PacketSize];
            Array.Copy(ChannelId, packet, 4);
            packet[4] = Command;
            packet[5] = (byte)(Length >> 8);
            packet[6] = (byte)Length;
            int sent = Math.Min(InitDataSize, data.Length);
            Array.Copy(data, 0, packet, 7, sent);
            packets.Add(packet);

            for (byte seq = 0; sent < data.Length; seq++)
            {
                packet = new byte[PacketSize];
                Array.Copy(ChannelId, packet, 4);
                packet[4] = seq;
                int count = Math.Min(ContDataSize, data.Length - sent);
                Array.Copy(data, sent, packet, 5, count);
                sent += count;
                packets.Add(packet);
            }

            return packets.ToArray();
        }

        /// <summary>
        /// The same CTAPHID_CBOR request framed for CTAP over BLE, as a MSG.
        /// </summary>
        public CtapBle ToFidoBle()
        {
            return new CtapBle(CtapBle.Msg, Data);
        }

        public override string ToString()
        {
            return Hex.FromBytes(ChannelId) + Command.ToString("x2") + Length.ToString("x4") + Hex.FromBytes(Data);
        }
    }
}
