using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.IO.Pipes;
using Logger;
using System.IO;

namespace LanraLix
{
    public static class Constants
    {
        public const string DriverStringRoot = @"root\PairingToolFidoVhid";
        public const string DriverInfoFileName = "pairingtoolfidovhid.inf";
        public const string DriverStringName = "PairingTool FIDO Assistant Device";
        public static string DriverScriptsPath = "Scripts";
        public static class DriverScript
        {
            public const string EnableDriver = "enabledrv.bat";
            public const string DisableDriver = "disabledrv.bat";
        }
        public static class PipeNames
        {
            public const string RxPipeName = @"DaldaBexPairingToolDriverPipeRx";
            public const string TxPipeName = @"DaldaBexPairingToolDriverPipeTx";
        }
    }

    public class DriverApi
    {
        private Pipe _inputPipe;
        private Pipe _outputPipe;

        public string TxPipeName => Constants.PipeNames.TxPipeName;
        public string RxPipeName => Constants.PipeNames.RxPipeName;
        public string DriverStringRoot => Constants.DriverStringRoot;
        public string DriverStringName => Constants.DriverStringName;
        public string DriverInfoFileName => Constants.DriverInfoFileName;

        #region Public Functions
        /// <summary>
        /// Connects to the driver by creating the driver pipes and wait for the driver to find itself, then it will connect to them
        /// </summary>
        public void Connect()
        {
            // Handshake payload of 64 bytes, all set to 1. Pipe.Connect expects the driver to send
            // exactly this pattern, and it is echoed back on each pipe to complete the handshake.
            byte[] recvData = Enumerable.Repeat((byte)1, 64).ToArray();
            // Sometimes opening a pipe fails, eventhough it shows that the driver is created/connected
            // do some tricks to fix the device, such as disable and enable, or install if the pipe is still not available
            bool needToManuallyLoadDriver = false; // Bypassing a random windows error where opening pipes fails when driver device is not installed properly
            // Retries without limit. Connect returns only after both pipes have connected and the
            // payload has been echoed on each, so it can block forever if the driver never
            // answers.
            while (true)
            {
                // Set only after a failed attempt. The first pass just waits for the pipes, and
                // the device is reinstalled or power-cycled only after a failure.
                if (needToManuallyLoadDriver)
                {
                    if (!IsInstalled())
                    {
                        Install();
                    }
                    else
                    {
                        Disable();
                        // Gives the device time to settle after being disabled before it is
                        // enabled again.
                        Thread.Sleep(3000);
                        Enable();
                    }
                    needToManuallyLoadDriver = false;
                }

                Logger.Log.Info("Waiting for driver...");
                WaitForDriver();
                Logger.Log.Info("Driver found!");
                Logger.Log.Info("Connecting to driver...");
                // The driver's Tx pipe is this side's input and its Rx pipe is this side's output,
                // so the names look swapped on purpose.
                _inputPipe = new Pipe(TxPipeName, PipeDirection.InOut);
                _outputPipe = new Pipe(RxPipeName, PipeDirection.InOut);
                try
                {
                    // The input pipe must finish its handshake before the output pipe is touched.
                    // A failure on either pipe restarts the whole sequence from WaitForDriver with
                    // fresh Pipe objects.
                    if (!_inputPipe.Connect(5000))
                    {
                        _inputPipe.Close();
                        Logger.Log.Error("Could not connect to the Input Pipe.\nReconnecting to the driver...");
                        needToManuallyLoadDriver = true;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    _inputPipe.Close();
                    Logger.Log.Error("Something went wrong in connecting to Input Pipe. Error: " + e.Message);
                    needToManuallyLoadDriver = true;
                    continue;
                }
                try
                {
                    _inputPipe.Write(recvData);
                }catch(Exception e)
                {
                    _inputPipe.Close();
                    Logger.Log.Error("Something went wrong in writing init response to Input Pipe. Error: " + e.Message);
                    needToManuallyLoadDriver = true; 
                    continue;
                }

                try
                {
                    if (!_outputPipe.Connect(5000))
                    {
                        _outputPipe.Close();
                        _inputPipe.Close();
                        Logger.Log.Error("Could not connect to the Output Pipe.\nReconnecting to the driver...");
                        needToManuallyLoadDriver = true;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Disconnect();
                    Logger.Log.Error("Something went wrong in connecting to Output Pipe. Error: " + e.Message);
                    needToManuallyLoadDriver = true;
                    continue;
                }

                try
                {
                    _outputPipe.Write(recvData);
                }
                catch (Exception e)
                {
                    Disconnect();
                    Logger.Log.Error("Something went wrong in writing init response to Output Pipe. Error: " + e.Message);
                    needToManuallyLoadDriver = true;
                    continue;
                }
                break;
            }

            Logger.Log.Info("Driver connected.");
        }

        /// <summary>
        /// Disconnects from the driver
        /// </summary>
        public bool Disconnect()
        {
            _inputPipe.Close();
            _outputPipe.Close();

            return true;
        }

        /// <summary>
        /// Reconnects to the driver
        /// </summary>
        public void Reconnect()
        {
            Disconnect();
            Connect();
        }

        /// <summary>
        /// reads bytes from the driver pipes
        /// </summary>
        /// <param name="bufferSize">Length of Reading Buffer</param>
        public byte[] ReadBytes(ushort bufferSize = 64)
        {
            // A buffer of all zeros is treated as "no report yet". The read repeats until at least
            // one byte is non-zero, so a real report made only of zeros is never returned.
            byte[] buffer = new byte[bufferSize];
            // check if the buffer is empty, and read again.
            while (buffer.All(b => b == 0))
            {
                if (!_inputPipe.IsConnected)
                {
                    throw new Exception("[DriverApi.ReadBytes] Pipe is not connected");
                }
                // A short read leaves the tail of the buffer zero-filled; a read that returns 0
                // bytes means the driver closed the pipe.
                if (_inputPipe.Read(bufferSize, buffer) == 0)
                {
                    throw new Exception("[DriverApi.ReadBytes] Pipe is not connected");
                }
            }
            return buffer;
        }

        /// <summary>
        /// Writes bytes to the driver pipes
        /// </summary>
        /// <param name="buffer"></param>
        public void WriteBytes(byte[] buffer)
        {
            _outputPipe.Write(buffer);
        }

        /// <summary>
        /// Waits for driver pipes to be created
        /// </summary>
        public void WaitForDriver()
        {
            int index = 0;
            // File.Exists on a \\.\pipe\ path checks whether the named pipe exists without
            // connecting to it. Both pipes must exist before this returns.
            while (!File.Exists("\\\\.\\pipe\\" + TxPipeName) || !File.Exists("\\\\.\\pipe\\" + RxPipeName))
            {
                Thread.Sleep(100);
                index++;
                // 500 checks at 100 ms each is about 50 s between install checks. The counter is
                // reset, so waiting continues without limit.
                if (index > 500)
                {
                    index = 0;
                    // reinstall if the driver is not installed
                    if (!IsInstalled())
                    {
                        Install();
                        // Short pause so the freshly installed device can create its pipes before
                        // polling resumes.
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        #endregion

        #region Private Functions
        #region File System Driver
        /// <summary>
        /// Installs the driver if it is not installed
        /// </summary>
        private void Install()
        {
            // At most 10 installer runs, 3 s apart. If all of them fail, only an error is logged
            // and the caller carries on.
            int index = 0;
            Logger.Log.Info("Installing the driver...");
            while (index < 10)
            {
                // Success is judged by searching the devcon output for this text, so the check
                // depends on the exact wording devcon prints.
                if (RunDriverInstaller().Contains("Drivers installed successfully"))// successfully installed the driver
                {
                    Logger.Log.Info("Successfully installed the driver");
                    break;
                }
                else
                {
                    Logger.Log.Error("Driver installation failed. Retrying...");
                    index++;
                    Thread.Sleep(3000);
                }
            }
            if (index >= 10)
            {
                Logger.Log.Error("Driver installation failed after multiple attempts.");
            }       
        }

        /// <summary>
        /// Runs the driver installer
        /// </summary> 
        private string RunDriverInstaller()
        {
            // Runs from the Scripts folder, so devcon.exe is resolved there and the .inf path
            // ..\Driver is relative to it.
            Process p = new Process
            {
                StartInfo =
                {
                    WorkingDirectory = Constants.DriverScriptsPath,
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // Stays null if the remove step throws. The += later still works because concatenating
            // a null string yields just the appended text.
            string processOutput = null;

            try
            {
                // Delete Device
                p.StartInfo.Arguments = "/c devcon.exe remove " + Constants.DriverStringRoot;
                p.Start();
                p.WaitForExit();
                p.Close();

                // Check if Driver is removed
                p.Start();
                p.WaitForExit();
                processOutput = p.StandardOutput.ReadToEnd();
                p.Close();
            }
            catch (Exception e)
            {
                Logger.Log.Error($"Failed to remove the previous driver. Error: {e}");
            }

            // Install Device
            p.StartInfo.Arguments = "/c devcon.exe install ..\\Driver\\" + Constants.DriverInfoFileName + " " + Constants.DriverStringRoot;
            p.Start();
            p.WaitForExit();

            processOutput += p.StandardOutput.ReadToEnd();
            p.Close();

            return processOutput;
        }

        /// <summary>
        /// Check if the driver is installed
        /// </summary>
        /// <returns></returns>
        private bool IsInstalled()
        {
            Process p = new Process
            {
                StartInfo =
                {
                    WorkingDirectory = Constants.DriverScriptsPath,
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = "/c devcon.exe status " + Constants.DriverStringRoot,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            p.Start();
            p.EnableRaisingEvents = true;

            string deviceStatus = p.StandardOutput.ReadToEnd();
            p.Close();


            return deviceStatus.Contains(Constants.DriverStringName);
        }

        /// <summary>
        /// Check if the driver is enabled
        /// </summary>
        /// <returns></returns>
        public bool IsEnable()
        {
            Process p = new Process
            {
                StartInfo =
                {
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Constants.DriverScriptsPath,
                    Arguments = "/c devcon.exe status " + Constants.DriverStringRoot,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            p.Start();
            p.EnableRaisingEvents = true;

            string deviceStatus = p.StandardOutput.ReadToEnd();
            p.Close();

            // Defaults to enabled. Only the exact text "Device is disabled" turns this false, so a
            // missing device also reports true.
            bool isEnabled = true;

            if (deviceStatus.Contains("Device is disabled"))
            {
                isEnabled = false;
            }

            if (!deviceStatus.Contains(Constants.DriverStringName))
            {
                Logger.Log.Error("Driver is not installed or something else happened.");
                Install();
            }

            return isEnabled;
        }
        /// <summary>
        /// Run the driver script
        /// </summary>
        /// <param name="scriptName"></param>
        private void RunDriverScript(string scriptName)
        {
            Process p = new Process
            {
                StartInfo =
                {
                    WorkingDirectory = Constants.DriverScriptsPath,
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = "/c " + scriptName + " " + Constants.DriverStringRoot,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            p.Start();
            p.EnableRaisingEvents = true;

            p.WaitForExit();
            p.Close();
        }

        /// <summary>
        /// Check if the driver status is changed
        /// </summary>
        /// <param name="desiredStatus"></param>
        /// <returns></returns>
        private bool IsDriverStatusChanged(bool desiredStatus)
        {
            return IsEnable() == desiredStatus;
        }

        /// <summary>
        /// Disable the driver
        /// </summary>
        /// <returns></returns>
        public bool Disable()
        {
            RunDriverScript(Constants.DriverScript.DisableDriver);
            return IsDriverStatusChanged(false);

        }

        /// <summary>
        /// Enable the driver
        /// </summary>
        /// <returns></returns>
        public bool Enable()
        {
            RunDriverScript(Constants.DriverScript.EnableDriver);
            return IsDriverStatusChanged(true);
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// Pipe Class to create, open, read, write, connect, and close pipes.
    /// </summary>
    class Pipe
    {
        public readonly string PipeName;
        private NamedPipeClientStream _hPipe;

        public bool IsConnected => _hPipe.IsConnected;
        #region Public Functions
        /// <summary>
        /// Create, Open, Connect pipe
        /// </summary>
        /// <param name="pipeName"></param>
        public Pipe(string pipeName, PipeDirection pipeDirection = PipeDirection.InOut)
        {
            PipeName = pipeName;
            _hPipe = new NamedPipeClientStream(".", PipeName, pipeDirection);
        }

        /// <summary>
        /// Connect to the Driver Pipe
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool Connect(int timeout)
        {
            // wait until the connection between the driver(device pipe) are connected.
            _hPipe.Connect(timeout);

            // wait until driver sent initial payload or the timeout has reached.
            byte[] initial = new byte[64];
            // One read of up to 64 bytes. A shorter read leaves zeros in the buffer, which fails
            // the all-ones check below, so the handshake is reported as failed.
            Read(initial.Length, initial);
            // check if initial payload is read and return true otherwise return false.
            return initial.All(b => b == 1);
        }

        /// <summary>
        /// Read the Pipe
        /// </summary>
        /// <param name="numberOfBytes"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public int Read(int numberOfBytes, byte[] buffer)
        {
            // Blocks until data arrives. It may return fewer bytes than requested, or 0 bytes once
            // the other end has closed.
            return _hPipe.Read(buffer, 0, numberOfBytes);
        }

        /// <summary>
        /// Write to the Pipe
        /// </summary>
        /// <param name="buffer"></param>
        public void Write(byte[] buffer)
        {
            _hPipe.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Close the pipe
        /// </summary>
        public void Close()
        {
            // Flush only while connected. Flushing a broken pipe would throw before Dispose runs.
            if (_hPipe != null)
            {
                if (_hPipe.IsConnected)
                {
                    _hPipe.Flush();
                }

                _hPipe.Dispose();
            }
        }
        #endregion
    }

}
