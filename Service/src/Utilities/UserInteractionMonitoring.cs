/*
 * Reads the current user's idle time from a helper executable that runs in the active console
 * session and answers requests over a local named pipe. The service starts that helper with the
 * session user's token through the Win32 token and CreateProcessAsUser calls, after killing any
 * copies already running. It stops the helper by killing processes by name. Each query opens its
 * own pipe client, writes a request line and parses the decimal reply as milliseconds.
 * WaitForUserInteraction repeats the request once a second until the reply falls below a
 * threshold. The helper must already be listening, because the constructor blocks until a server
 * pipe with this name exists.
 */
using Logger;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;


namespace Service.Utilities
{

    /// <summary>
    /// A class that monitors the user interactions. In order to determine the user interactions
    /// it needs to be ran in the user session
    /// </summary>
    public class UserInteractionMonitoring
    {
        /// <summary>
        /// The helper has to create its server pipe under exactly this name, or Connect in the
        /// constructor never returns.
        /// </summary>
        private string pipeName = "DaldaBexUserIneractionMonitoringPipe";
        private StreamWriter _writer;
        private StreamReader _reader;
        private NamedPipeClientStream _pipeClient;

        const int TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityDelegation = 2;

        // Import necessary Win32 functions
        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        /// <summary>
        /// The WTSQueryUserToken call succeeds only for a caller that holds the TCB privilege, such
        /// as a service running as LocalSystem, so this class can launch the helper only from that
        /// context.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(
            IntPtr hExistingToken,
            int dwDesiredAccess,
            IntPtr lpTokenAttributes,
            int ImpersonationLevel,
            int TokenType,
            out IntPtr phNewToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CreateProcessAsUser(
            IntPtr hToken,
            String lpApplicationName,
            String lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            String lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// The layout must match the Win32 structure field for field, because cb is filled from
        /// Marshal.SizeOf. Every field except cb is left zeroed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct STARTUPINFO
        {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// The constructor is private, so instances come only from the static methods. Connect has
        /// no timeout and blocks until the server side of the pipe is available.
        /// </summary>
        private UserInteractionMonitoring()
        {
            _pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);

            _pipeClient.Connect();
        }

        /// <summary>
        /// Closes the pipe of an instance that was not closed before.
        /// </summary>
        ~UserInteractionMonitoring()
        {
            // This runs when the garbage collector finalizes an instance. Closing a stream that
            // GetUserIdleTime has already closed does nothing further.
            _pipeClient.Close();
            _pipeClient.Dispose();
        }

        /// <summary>
        /// Waits for user interaction (mouse movement, keyboard activity)
        /// </summary>
        /// <param name="maxAllowedIdleTime">The max idle time in milliseconds</param>
        public static void WaitForUserInteraction(uint maxAllowedIdleTime)
        {
            // Any failure is logged and swallowed, so the method returns the same way whether
            // interaction was seen or not. Failures include connecting, a closed pipe, or a reply
            // that is not a number.
            try
            {
                UserInteractionMonitoring userInteractionMonitoring = new UserInteractionMonitoring();
                Log.Info("Waiting for user interaction...");

                uint? idleTime;

                while (true)
                {
                    // A null reply means the pipe reached end of stream. Throwing here leaves the
                    // loop through the catch block instead of polling a dead connection forever.
                    if ((idleTime = userInteractionMonitoring.GetUserIdleTicks()) == null)
                    {
                        throw new NullReferenceException();
                    }
                    // For example, with a threshold of 5000, a reply of 1200 ends the wait. A
                    // reply of 8000 sleeps one second and then asks again over the same
                    // connection.
                    if (idleTime < maxAllowedIdleTime)
                    {
                        Log.Info($"User interaction found. Idle time: {idleTime} milliseconds");
                        break;
                    }

                    Thread.Sleep(1000);
                }                
            }
            catch(Exception e)
            {
                Log.Error("User interaction checking failed. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Opens a fresh pipe connection for a single reading, and closes it. It returns null if
        /// connecting or reading fails.
        /// </summary>
        public static uint? GetUserIdleTime()
        {
            // The result stays null if the constructor or the read throws.
            uint? idleTime = null;
            try
            {                
                UserInteractionMonitoring userInteractionMonitoring = new UserInteractionMonitoring();
                idleTime = userInteractionMonitoring.GetUserIdleTicks();
                // The pipe is closed explicitly so that the helper sees the disconnect now instead
                // of when the finalizer runs.
                userInteractionMonitoring._pipeClient.Close();
            }
            catch(Exception e)
            {
                Log.Error("Failed to get user idle time. Error: " + e.Message);
            }

            return idleTime;
        }

       /// <summary>
       /// The request is the line "1". Empty reply lines are skipped until a non-empty line
       /// arrives, and that line is parsed as an unsigned 32-bit number. New reader and writer
       /// wrappers are created over the same pipe on every call.
       /// </summary>
       private uint? GetUserIdleTicks()
        {        
            _writer = new StreamWriter(_pipeClient);
            _reader = new StreamReader(_pipeClient);

            _writer.WriteLine("1");
            // StreamWriter buffers its output, so without Flush the request would not reach the
            // helper and ReadLine would wait indefinitely.
            _writer.Flush();

            string resStr;
            do
            {
                resStr = _reader.ReadLine();            

                if(resStr == null)
                {
                    return null;
                }
            }while (resStr == "");

            // For example, the reply "4500" gives 4500. Non-numeric text throws FormatException,
            // and a value above uint.MaxValue throws OverflowException. Both propagate to the
            // calling static method.
            return Convert.ToUInt32(resStr);
        }

        /// <summary>
        /// Creates a process that monitors the user interactions
        /// </summary>
        public static void StartUserIneractionMonitoringProcess()
        {        
            Log.Info("Starting DaldaBex user interaction monitoring process...");

            // The name is matched without the ".exe" extension, across all sessions.
            Process[] localByName = Process.GetProcessesByName("DaldaBexUserInteractionMonitoring");

            // stop any previously opened process, just to make sure that no duplicates are opened
            Log.Info("Stopping any previouslly opened process...");

            foreach (Process p in localByName)
            {
                Log.Info($"A user interaction monitoring process stopped. Processes ID: {p.Id}");
                p.Kill();                
            }

            // The helper executable is expected beside the assembly that contains this class.
            var startInfo = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                "\\DaldaBexUserInteractionMonitoring.exe";

            IntPtr hUserToken;        
            int consoleSessionID = WTSGetActiveConsoleSessionId();

            // Session 0 is the non-interactive services session, so no user can be monitored
            // there.
            if(consoleSessionID == 0)
            {
                throw new Exception("Failed to start the User Interaction Monitorign process. Error: No user has logged in!");
            }

            if (!WTSQueryUserToken(consoleSessionID, out hUserToken))
            {                
                throw new Exception("WTSQueryUserToken failed with error code: " + Marshal.GetLastWin32Error());
            }

            IntPtr hProcess;

            // Type 1 requests a primary token, which CreateProcessAsUser needs. If duplication
            // fails, the user token is released and the method returns without starting the helper
            // and without throwing.
            if (!DuplicateTokenEx(hUserToken,
                TOKEN_ALL_ACCESS,
                IntPtr.Zero,
                SecurityDelegation,
                1,
                out hProcess))
            {
                CloseHandle(hUserToken);
                return;
            }

            // Only the duplicate is needed from here on.
            CloseHandle(hUserToken);

            STARTUPINFO si = new STARTUPINFO();
            si.cb = (uint)Marshal.SizeOf(si);
            PROCESS_INFORMATION pi;
            String lpCL = " ";
            // The helper runs in the session carried by the token. A null environment makes it
            // inherit the calling process's environment block.
            if (!CreateProcessAsUser(hProcess, startInfo, lpCL,
                IntPtr.Zero, IntPtr.Zero, false,
                0x10,   //CREATE_NEW_CONSOLE 
                IntPtr.Zero,
                null,
                ref si,
                out pi))
            {
                CloseHandle(hProcess);
                throw new Exception($"CreateProcessAsUser failed with error code: {Marshal.GetLastWin32Error()}"); 
            }

            // The handles returned in pi belong to the caller. Closing them releases them without
            // stopping the helper.
            CloseHandle(pi.hProcess);
            CloseHandle(pi.hThread);
            CloseHandle(hProcess);
        }

        /// <summary>
        /// Stops the user interaction monitoring process
        /// </summary>
        public static void StopUserIneractionMonitoringProcess()
        {
            Log.Info($"Stopping DaldaBex user interaction monitoring process...");

            Process[] localByName = Process.GetProcessesByName("DaldaBexUserInteractionMonitoring");

            foreach (Process p in localByName)
            {
                Log.Info($"A user interaction monitoring process stopped. Processes ID: {p.Id}");
                p.Kill();               
            }
        }

        /// <summary>
        /// This returns false both when no helper is found and when listing processes fails.
        /// </summary>
        private static bool IsUserInteractionProcessRunning()
        {
            try
            {
                if (Process.GetProcessesByName("DaldaBexUserInteractionMonitoring").Length != 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to get the DaldaBexUserInteractionMonitoring processes. Error: " + e.Message);
            }

            return false;
        }
    }
}
