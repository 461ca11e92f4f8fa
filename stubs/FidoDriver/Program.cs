// Stand-in for the FIDO platform (the browser) on top of the virtual driver: each input line is a
// CTAPHID request "CHANNEL CMD PAYLOAD" in hex (for example "ffffffff 86 0102030405060708"),
// written to the service as 64-byte reports; every message the service writes back is printed,
// reassembled, as hex (channel, command, length, data).
// Usage: mono FidoDriver.exe [DEVCON_STATE_FILE]
using System;
using Fido.CTAP;

namespace FidoDriver
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var driver = new VirtualDriver(args.Length > 0 ? args[0] : null);
            Console.CancelKeyPress += (sender, e) => driver.RemovePipeEntries();
            driver.Start();
            new System.Threading.Thread(() =>
            {
                foreach (CtapHid answer in driver.Received.GetConsumingEnumerable())
                {
                    Console.WriteLine("<- " + answer);
                }
            }) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] fields = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 2)
                {
                    continue;
                }
                try
                {
                    byte[] payload = Hex.ToBytes(fields.Length > 2 ? fields[2] : "");
                    var request = new CtapHid(Hex.ToBytes(fields[0]), Convert.ToByte(fields[1], 16), (byte)(payload.Length >> 8), (byte)payload.Length, payload);
                    driver.Send(request);
                    Console.WriteLine("-> " + request);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            driver.RemovePipeEntries();
        }
    }
}
