/*
 * The entry point logs the entry assembly version, then initializes the shared service instance
 * and starts it, in that order.
 */
using Logger;
using System.Reflection;

namespace Service
{
    public class Program
    {
        private static void Main(string[] args)
        {
            Log.Info($"DaldaBex Pairing Tool service v{Assembly.GetEntryAssembly().GetName().Version}.");

            ServiceManager.Service.Init();

            ServiceManager.Service.Start();
        }
    }
}
