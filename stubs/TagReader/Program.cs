// Stand-in for the tag reader service on 127.0.0.1:8337. Each argument names a reader API with its
// devices, "API=DEVICE,DEVICE" (for example PcProxApi=reader1); each input line is a tag id that
// the next Read answers with.
// Usage: mono TagReaderStandIn.exe [API=DEVICE,...] ...
using System;
using System.Linq;

namespace TagReaderStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var service = new TagReaderService();
            foreach (string reader in args)
            {
                string[] parts = reader.Split(new[] { '=' }, 2);
                service.Readers[parts[0]] = parts.Length > 1 ? parts[1].Split(',').ToList() : new System.Collections.Generic.List<string>();
            }
            service.Start();
            Console.WriteLine("tag reader stand-in listening on 127.0.0.1:8337");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    service.TagIds.Enqueue(line.Trim());
                    Console.WriteLine($"tag id {line.Trim()} waiting to be read");
                }
            }
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
