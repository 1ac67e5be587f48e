/*
 * Starts or reuses one local server process per machine and hands back its WebSocket URL, API key
 * and process. Launch first looks for a running "das.local" process on the preferred port, reading
 * its command line via WMI and parsing out port and key. If none is found, it takes a machine-wide
 * named mutex, checks again, picks a free port and a fresh GUID key, and starts the executable. It
 * then polls until something listens on that port. The chosen port and key are kept in singleton
 * fields that Url and ApiKey read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace AcDasLocalLauncherLib
{
    class WebSocketPort
    {
        public static HashSet<int> getPortsUsed()
        {
            var ipEndPoints = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            var used = new HashSet<int>();
            foreach (var ipEndPoint in ipEndPoints)
            {
                used.Add(ipEndPoint.Port);
            }
            return used;
        }
        /// <summary>
        /// Scans upward from startFromPort to 65534 and returns the first port with no active TCP
        /// listener. If every port is taken, it falls back to startFromPort itself.
        /// </summary>
        public static int getAvailablePort(int startFromPort = 3000)
        {
            var used = getPortsUsed();
            for (int port = startFromPort; port < System.Net.IPEndPoint.MaxPort; port++)
            {
                if (!used.Contains(port))
                {
                    return port;
                }
            }
            Console.WriteLine("cannot find unsed port");
            return startFromPort;
        }
        public static bool isPortUsed(int portId)
        {
            return getPortsUsed().Contains(portId);
        }

    }

    /// <summary>
    /// Machine-wide lock over a named mutex in the Global namespace, so launchers in different
    /// sessions serialize too. It is held from construction until Dispose.
    /// </summary>
    class GlobalMutex : IDisposable
    {
        void InitMutex()
        {
            string appGuid = "Autodesk.AutoCAD.AcDasLocalLauncher";
            string mutexId = string.Format("Global\\{{{0}}}", appGuid);
            mMutex = new Mutex(false, mutexId);
        }

        public bool mHasHandle = false;
        Mutex mMutex;

        /// <summary>
        /// A negative timeOut waits forever; otherwise it is in milliseconds. On timeout the mutex
        /// is closed and TimeoutException is thrown, so the caller's using block never runs.
        /// </summary>
        public GlobalMutex(int timeOut)
        {
            InitMutex();
            try
            {
                if (timeOut < 0)
                    mHasHandle = mMutex.WaitOne(Timeout.Infinite, false);
                else
                    mHasHandle = mMutex.WaitOne(timeOut, false);

                if (mHasHandle == false)
                {
                    mMutex.Close();
                    throw new TimeoutException("Timeout waiting for exclusive access on SingleInstance");
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited without releasing it; the
                // wait still grants ownership, so it is recorded as held.
                mHasHandle = true;
            }
        }
        public void Dispose()
        {
            if (mMutex != null)
            {
                // Release only when owned, because ReleaseMutex throws if this thread does not own
                // the mutex.
                if (mHasHandle)
                    mMutex.ReleaseMutex();
                mMutex.Close();
            }
        }
    }


    class DasLocalProcessInfo
    {
        public Process DasLocalProcess = null!;
        public int Port = -1;
        public string ApiKey = "";
    }

    public class AcDasLocalLauncher
    {
        static Mutex mut = new Mutex();
        int mPort;
        static string DASLOCAL_CONFIG_FILENAME = "das.local.config.json";
        public static string ConfigFile => DASLOCAL_CONFIG_FILENAME;
        string mApiKey = "";
        Process mDasLocalProcess = null!;


        AcDasLocalLauncher(){
        }

        /// <summary>
        /// Private constructor plus Lazy gives one shared instance per process, created on first
        /// access.
        /// </summary>
        private static readonly Lazy<AcDasLocalLauncher> lazy = new Lazy<AcDasLocalLauncher>(() =>  new AcDasLocalLauncher());
        public static AcDasLocalLauncher Instance { get { return lazy.Value;  } }

        /// <summary>
        /// Returns the first PATH entry (split on ';') that contains fileName, or null when no
        /// entry does.
        /// </summary>
        private static string ExpandPath(string fileName)
        {
            string? result = Environment.GetEnvironmentVariable("PATH")!
                .Split(';')
                .Select(x => Path.Combine(x, fileName))
                .Where(x => File.Exists(x))
                .FirstOrDefault();
            return result!;
        }

        public string Url()
        {
            return $"ws://localhost:{mPort}";
        }
        public string ApiKey()
        {
            return mApiKey;
        }

        public Process DasLocalProcess()
        {
            return mDasLocalProcess;
        }

        /// <summary>
        /// Check, lock, check again: the first lookup avoids the mutex when a server already
        /// exists. The second lookup, under the lock, catches a server another launcher started
        /// while this one waited. Instances are matched only by preferredPort.
        /// </summary>
        public (string, string, Process) Launch(string engineFolder, DasLocalConfiguration config, Dictionary<string, string> envVars)
        {
            int preferredPort = config.PreferredPort;
            var info = getDasLocalInstances().FirstOrDefault(i => (i.Port == preferredPort));
            if (info != null && info.Port != -1)
            {
                mApiKey = info.ApiKey;
                mPort = info.Port;
                mDasLocalProcess = info.DasLocalProcess;
                return (Url(), ApiKey(), DasLocalProcess());
            }

#pragma warning disable
            using (new GlobalMutex(8000))
#pragma warning restore
            {
                info = getDasLocalInstances().FirstOrDefault(i => (i.Port == preferredPort));
                if (info != null && info.Port != -1)
                {
                    mApiKey = info.ApiKey;
                    mPort = info.Port;
                    mDasLocalProcess = info.DasLocalProcess;
                    return (Url(), ApiKey(), DasLocalProcess());
                }

                // A busy preferred port with no matching server gets the next free port, e.g. 3000
                // busy and 3001 free gives 3001.
                if (WebSocketPort.isPortUsed(preferredPort))
                {
                    mPort = WebSocketPort.getAvailablePort(preferredPort);
                }
                else
                {
                    mPort = preferredPort;
                }
                // The key is generated before the process starts because it is passed on the
                // command line.
                mApiKey = $"{Guid.NewGuid()}";

                createDasLocalProcess(engineFolder, config, envVars);
                return (Url(), ApiKey(), DasLocalProcess());
            }
        }

        private bool createDasLocalProcess(string engineFolder, DasLocalConfiguration config, Dictionary<string, string> envVars)
        {
            var processInfo = new ProcessStartInfo();
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;

            if (envVars != null)
            {

                foreach (var env in envVars)
                {
                    // Entries from envVars overwrite inherited variables of the same name.
                    processInfo.Environment[env.Key] = env.Value;
                }
            }

            string? dotnet8 = Environment.GetEnvironmentVariable("DOTNET8_ROOT");
            if (dotnet8 != null)
            {
                // When DOTNET8_ROOT is set, the child sees it as DOTNET_ROOT.
                processInfo.EnvironmentVariables["DOTNET_ROOT"] = dotnet8;
            }


            processInfo.FileName =
                Path.Combine(engineFolder, "Design Automation\\Bin\\Das.Local.exe");
            processInfo.ArgumentList.Add("Das.Local.dll");
            processInfo.ArgumentList.Add($"--ApiKey={mApiKey}");
            // TimeSpan values go in their default text form, e.g. the 10-second default becomes
            // "00:00:10".
            processInfo.ArgumentList.Add($"--IdleTimeout={config.IdleTimeout}");
            processInfo.ArgumentList.Add($"--JobTimeout={config.JobTimeout}");
            // Clamped again so a configured zero or negative value still passes 1.
            processInfo.ArgumentList.Add($"--MaxParallelism={Math.Max(config.MaxParallelism, 1)}");
            processInfo.ArgumentList.Add($"--EngineFolder={engineFolder}");
            processInfo.ArgumentList.Add("--urls");
            // The argument order, with --ApiKey before --urls, is what extractPortAndApiKey
            // expects when it later finds this instance.
            processInfo.ArgumentList.Add($"http://localhost:{mPort}");

            mDasLocalProcess = Process.Start(processInfo)!;

            // Polls every 10 ms for a listener on mPort, which may be any process. If none
            // appears, wait leaves the loop at 20010 and the launch throws.
            int wait = 0;
            do
            {
                if (WebSocketPort.isPortUsed(mPort))
                {
                    break;
                }

                const int sleepDelay = 10;
                Thread.Sleep(sleepDelay);
                wait += sleepDelay;
            } while (wait <= 20000);

            if (wait > 20000)
            {
                throw new Exception("WebSocket server cannot be started");
            }

            return true;
        }

        private List<DasLocalProcessInfo> getDasLocalInstances()
        {
            var instances = new List<DasLocalProcessInfo>();
            // A process whose command line can't be read or parsed yields a null port. int.Parse
            // then throws, so the error is logged and the process skipped.
            foreach (Process process in Process.GetProcessesByName("das.local"))
            {
                try
                {
                    string args = getCommandLineArgs(process);
                    (var port, var apiKey) = extractPortAndApiKey(args);
                    instances.Add(new DasLocalProcessInfo() { ApiKey = apiKey, Port = int.Parse(port), DasLocalProcess = process });
                }
                catch (Exception e)
                {

                    Console.WriteLine(e.ToString());
                }
            }
            return instances;
        }

        private (string, string) extractPortAndApiKey(string arguments)
        {
            string pattern =
                @".+Das.Local.exe.+ --ApiKey=(?<ApiKey>[^ ]+) +.*--urls http://localhost:(?<Port>\w+).*";
            Match match = Regex.Match(arguments, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return (match.Groups["Port"].Value.Trim('"'), match.Groups["ApiKey"].Value.Trim('"'));
            }
            // With no match both values are null; callers rely on int.Parse rejecting them.
            return (null!, null!);


        }

        private string getCommandLineArgs(Process process)
        {
            if (process == null)
                throw new ArgumentNullException(nameof(process));

            try
            {
                // Reads the full command line through WMI, which returns at most one row for a
                // process id.
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
                using (var objects = searcher.Get())
                {
                    return objects.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString() ?? "";
                }
            }
            catch
            {
                // Any query failure gives an empty string, which the regex then fails to match.
                return string.Empty;
            }

        }


    }
}
