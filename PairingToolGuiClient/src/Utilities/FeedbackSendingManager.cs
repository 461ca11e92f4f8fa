using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ServerApi;

namespace PairingToolGuiClient.Utilities
{
    public static class FeedbackSendingManager
    {
        private const string LogFile = "ClientLog.txt";

        /// <summary>
        /// Posts the feedback to the pairing server, with the app's log and a line on the system
        /// when asked for.
        /// </summary>
        public static Task SendFeedback(string appId, string email, string description, bool attachLogs, bool attachSystemInfo)
        {
            // Runs off the caller's thread; failures come back through the returned task.
            return Task.Run(() =>
            {
                string logs = null;
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogFile);
                if (attachLogs && File.Exists(logPath))
                {
                    // ReadWrite sharing lets the log be read while the app still has it open for
                    // writing.
                    using (var reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        logs = reader.ReadToEnd();
                    }
                }
                string systemInfo = attachSystemInfo ? $"{Environment.OSVersion}, version {Assembly.GetExecutingAssembly().GetName().Version}" : null;

                Api.SendFeedback(appId, email, description, logs, systemInfo);
            });
        }
    }
}
