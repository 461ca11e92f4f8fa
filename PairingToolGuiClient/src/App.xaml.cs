/*
 * Starts the client so that only one copy runs at a time, keyed by a named mutex with the program
 * title. A second copy started without arguments shuts down at once. With an argument, it first
 * makes sure it is elevated, relaunching itself if needed. It then sends the line "Exit" over a
 * local named pipe and sets Global.NewWindowOpened before continuing. Global.Init and the command
 * from the first argument then run on a thread-pool task.
 */
using Logger;
using PairingToolGuiClient.Properties;
using PairingToolGuiClient.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PairingToolGuiClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Static so the mutex stays referenced, and owned if this copy created it, for the life of
        /// the process.
        /// </summary>
        static Mutex _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            Log.SetConfig("ClientLog.config");
            if (e.Args.Length > 0)
            {
                Log.Info("Application launched with arguments: " + e.Args[0]);
            }


            string appName = PairingToolGuiClient.Properties.Resources.MainProgramTitle;
            // createdNew is false when another process already holds a mutex of this name, which
            // marks this copy as a second instance.
            _mutex = new Mutex(true, appName, out bool createdNew);

            // Reset here; only the second-instance-with-argument path sets it to true.
            Global.NewWindowOpened = false;

            if (!createdNew)
            {
                Log.Info("Running a second instance of the applicaction.");
                if (e.Args.Length > 0)
                {
                    if (!IsRunningAsAdmin())
                    {
                        // Launches an elevated copy with the same first argument, which takes
                        // over from the running copy; this copy exits.
                        RestartAsAdmin(e.Args[0]);
                        Current.Shutdown();
                        return;
                    }

                    using (var client = new NamedPipeClientStream(".", "PairingToolTemporaryNamedPipe", PipeDirection.Out))
                    {
                        // Connect without a timeout blocks until a server for this pipe name is
                        // available.
                        client.Connect();
                        using (var writer = new StreamWriter(client))
                        {
                            // Disposing the writer flushes this line before the pipe closes.
                            writer.WriteLine("Exit");
                        }
                    }
                    Global.NewWindowOpened = true;

                }
                else
                {
                    Current.Shutdown();
                    return;
                }
            }

            // Runs off the UI thread so base.OnStartup is not delayed by Init or the command.
            Task.Run(() =>
            {
                Global.Init(true);
                if (e.Args.Length > 0)
                {
                    try
                    {
                        // Any exception from parsing or executing is logged and not rethrown.
                        CommandParser.Parse(e.Args[0] ?? "").Execute();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error while parsing the args: " + ex.Message);
                    }
                }
            });

            base.OnStartup(e);
        }

        private bool IsRunningAsAdmin()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void RestartAsAdmin(string args)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Process.GetCurrentProcess().MainModule.FileName,
                Verb = "runas",
                Arguments = "\"" + args + "\""
            };

            try
            {
                // A failure to start is shown in an error box rather than thrown, and the caller
                // shuts down either way.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to restart the application as admin.\nError: {ex.Message}", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
