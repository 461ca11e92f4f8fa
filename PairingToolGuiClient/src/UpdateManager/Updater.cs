using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ServerApi;
using Logger;

namespace PairingToolGuiClient.UpdateManager
{
    /// <summary>
    /// Updater class.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// Checks if a newer version is available.
        /// </summary>
        /// <returns>true if the latest available version is newer than the running one.</returns>
        public static bool HasNewer()
        {
            var lastVersion = new Version(Api.GetLastVersion());
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

            Log.Debug($"{currentVersion}, {lastVersion}\t{currentVersion.CompareTo(lastVersion)}");

            return lastVersion.CompareTo(currentVersion) > 0;
        }

        /// <summary>
        /// Downloads the latest version.
        /// </summary>
        public static void Download()
        {
            Api.DownloadLatestVersion();
        }

        /// <summary>
        /// Installs recent version.
        /// </summary>
        /// <exception cref="Exception">If setup.exe is not exists.</exception>
        public static void Install()
        {
            var path = "setup.exe";
            var curPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!File.Exists(Path.Combine(curPath, path)))
                throw new Exception($"File {path} not found!");

            var process = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    WorkingDirectory = curPath,
                    FileName = "cmd.exe",
                    Arguments = "/c " + path,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            process.Dispose();
        }
    }
}
