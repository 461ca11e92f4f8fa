// Stand-in for the virtual FIDO HID driver (a kernel driver): it serves the two pipes the service
// connects to, DaldaBexPairingToolDriverPipeTx (requests to the service) and
// DaldaBexPairingToolDriverPipeRx (the service's answers), with the 64 x 0x01 handshake, while
// the device is enabled in the devcon stand-in's state file. /pipe/NAME entries stand for the
// pipes' existence, as the service checks it under MONO_IOMAP=all.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Fido.CTAP;

namespace FidoDriver
{
    public class VirtualDriver
    {
        public const string TxPipeName = "DaldaBexPairingToolDriverPipeTx";
        public const string RxPipeName = "DaldaBexPairingToolDriverPipeRx";
        private const string PipeFolder = "/pipe";

        private readonly string _stateFile;
        private readonly object _lock = new object();
        private NamedPipeServerStream _tx;
        private NamedPipeServerStream _rx;
        private bool _enabled;

        /// <summary>The messages the service wrote back, reassembled.</summary>
        public BlockingCollection<CtapHid> Received { get; } = new BlockingCollection<CtapHid>();

        /// <param name="stateFile">The devcon stand-in's state file; null: always enabled.</param>
        public VirtualDriver(string stateFile)
        {
            _stateFile = stateFile;
        }

        public void Start()
        {
            new Thread(() => Serve(TxPipeName)) { IsBackground = true }.Start();
            new Thread(() => Serve(RxPipeName)) { IsBackground = true }.Start();
            new Thread(WatchDeviceState) { IsBackground = true }.Start();
        }

        /// <summary>Writes a request to the service as 64-byte reports.</summary>
        public void Send(CtapHid request)
        {
            lock (_lock)
            {
                foreach (byte[] packet in request.ToPackets())
                {
                    _tx.Write(packet, 0, packet.Length);
                }
                _tx.Flush();
            }
        }

        public void RemovePipeEntries()
        {
            File.Delete(Path.Combine(PipeFolder, TxPipeName));
            File.Delete(Path.Combine(PipeFolder, RxPipeName));
        }

        /// <summary>
        /// Enabling the device makes its pipes appear; disabling it closes them.
        /// </summary>
        private void WatchDeviceState()
        {
            while (true)
            {
                bool enabled = _stateFile == null || (File.Exists(_stateFile) && File.ReadAllText(_stateFile).Trim() == "enabled");
                if (enabled != _enabled)
                {
                    _enabled = enabled;
                    Console.WriteLine(enabled ? "device enabled: pipes created" : "device disabled: pipes closed");
                    if (enabled)
                    {
                        Directory.CreateDirectory(PipeFolder);
                        File.WriteAllText(Path.Combine(PipeFolder, TxPipeName), "");
                        File.WriteAllText(Path.Combine(PipeFolder, RxPipeName), "");
                    }
                    else
                    {
                        RemovePipeEntries();
                        lock (_lock)
                        {
                            _tx?.Dispose();
                            _rx?.Dispose();
                        }
                    }
                }
                Thread.Sleep(200);
            }
        }

        private void Serve(string pipeName)
        {
            byte[] handshake = Enumerable.Repeat((byte)1, 64).ToArray();
            while (true)
            {
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                try
                {
                    pipe.Write(handshake, 0, handshake.Length);
                    byte[] answer = ReadReport(pipe);
                    if (answer == null || !answer.All(b => b == 1))
                    {
                        pipe.Dispose();
                        continue;
                    }
                }
                catch (IOException)
                {
                    continue;
                }
                Console.WriteLine($"{pipeName} connected");

                lock (_lock)
                {
                    if (pipeName == TxPipeName)
                    {
                        _tx = pipe;
                        continue;
                    }
                    _rx = pipe;
                }
                new Thread(() => ReadAnswers(pipe)) { IsBackground = true }.Start();
            }
        }

        private void ReadAnswers(NamedPipeServerStream pipe)
        {
            try
            {
                byte[] packet;
                while ((packet = ReadReport(pipe)) != null)
                {
                    var message = new CtapHid(packet);
                    while (!CtapHidUtils.IsPacketReceivedCompletely(message) && (packet = ReadReport(pipe)) != null)
                    {
                        message.Append(packet);
                    }
                    Received.Add(message);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }

        /// <summary>Reads one 64-byte report; null once the service has closed the pipe.</summary>
        private static byte[] ReadReport(Stream pipe)
        {
            byte[] report = new byte[CtapHid.PacketSize];
            int read = 0;
            while (read < report.Length)
            {
                int count = pipe.Read(report, read, report.Length - read);
                if (count == 0)
                {
                    return null;
                }
                read += count;
            }
            return report;
        }
    }
}
