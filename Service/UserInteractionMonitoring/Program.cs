using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace DaldaBexUserInteractionMonitoring
{
    /// <summary>
    /// Runs in the logged-on user's session and serves the pipe DaldaBexUserIneractionMonitoringPipe:
    /// each request line "1" is answered with the milliseconds since the user's last input. Each
    /// connection is served on its own, until the service kills the program.
    /// </summary>
    public static class Program
    {
        private const string PipeName = "DaldaBexUserIneractionMonitoringPipe";

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public static void Main()
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                new Thread(() => Serve(pipe)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var reader = new StreamReader(pipe);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line == "1")
                        {
                            writer.WriteLine(GetUserIdleTime());
                        }
                    }
                }
                catch (IOException)
                {
                    // the service closed its end
                }
            }
        }

        private static uint GetUserIdleTime()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            GetLastInputInfo(ref info);
            return unchecked((uint)Environment.TickCount - info.dwTime);
        }
    }
}
