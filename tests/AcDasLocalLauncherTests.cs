/*
 * Tests that launching a worker from an engine folder starts it on the preferred port or a higher
 * free one, reuses one already running there, and fails when the worker never listens or the
 * global mutex is held. Each test launches with its own preferred port, and the tests inspect the
 * started process through /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace AcDasLocalLauncherLib.Tests;

/// <summary>
/// The launcher is one instance per process, so its tests stay in this class and run one at a time.
/// Each uses a preferred port of its own, away from the example's 3000, and ends the workers it started.
/// </summary>
public class AcDasLocalLauncherTests
{
    /// <summary>
    /// Four levels above the test output directory, then into stubs/das.local/bin/engine, where the
    /// worker program is built.
    /// </summary>
    static readonly string EngineFolder =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/das.local/bin/engine"));
    /// <summary>
    /// The runtime directory lies three levels below the dotnet root (shared, the framework name,
    /// its version).
    /// </summary>
    static readonly string DotnetRoot =
        Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "../../.."));

    public AcDasLocalLauncherTests()
    {
        // StartsWorkerOnFreePreferredPort expects the worker's environment to hold DOTNET_ROOT
        // with this same value.
        Environment.SetEnvironmentVariable("DOTNET8_ROOT", DotnetRoot);
    }

    static (string, string, Process) Launch(int preferredPort, string engineFolder)
    {
        return AcDasLocalLauncher.Instance.Launch(engineFolder, new DasLocalConfiguration { PreferredPort = preferredPort }, new Dictionary<string, string>());
    }

    /// <summary>
    /// /proc cmdline and environ separate entries with NUL, so each element is one argument or one
    /// NAME=value pair; the trailing NUL leaves an empty last element, which Contains ignores.
    /// </summary>
    static string[] ReadProcFile(Process process, string name)
    {
        return File.ReadAllText($"/proc/{process.Id}/{name}").Split('\0');
    }

    [Fact]
    public void StartsWorkerOnFreePreferredPort()
    {
        var config = new DasLocalConfiguration { PreferredPort = 3101, MaxParallelism = 0 };
        var envVars = new Dictionary<string, string> { ["DAS_TEST_VARIABLE"] = "set by the caller" };
        var (url, apiKey, process) = AcDasLocalLauncher.Instance.Launch(EngineFolder, config, envVars);
        try
        {
            Assert.Equal("ws://localhost:3101", url);
            Assert.True(Guid.TryParse(apiKey, out _));
            Assert.False(process.HasExited);
            var commandLine = ReadProcFile(process, "cmdline");
            Assert.Contains($"--ApiKey={apiKey}", commandLine);
            // A MaxParallelism of 0 must reach the worker as 1.
            Assert.Contains("--MaxParallelism=1", commandLine);
            var environment = ReadProcFile(process, "environ");
            Assert.Contains("DAS_TEST_VARIABLE=set by the caller", environment);
            Assert.Contains($"DOTNET_ROOT={DotnetRoot}", environment);
        }
        finally
        {
            process.Kill();
        }
    }

    [Fact]
    public void ReusesWorkerRunningOnPreferredPort()
    {
        var (url, apiKey, process) = Launch(3102, EngineFolder);
        try
        {
            // The worker count taken before the second launch lets the test check that reuse
            // started no new worker.
            int workers = Process.GetProcessesByName("das.local").Length;
            var reused = Launch(3102, EngineFolder);
            Assert.Equal((url, apiKey, process.Id), (reused.Item1, reused.Item2, reused.Item3.Id));
            Assert.Equal(workers, Process.GetProcessesByName("das.local").Length);
        }
        finally
        {
            process.Kill();
        }
    }

    [Fact]
    public void StartsWorkerOnHigherFreePortWhenPreferredPortIsTaken()
    {
        // Holding 3104 on loopback forces the launcher onto a higher port.
        var listener = new TcpListener(IPAddress.Loopback, 3104);
        listener.Start();
        var (url, _, process) = Launch(3104, EngineFolder);
        try
        {
            int port = new Uri(url).Port;
            Assert.True(port > 3104);
            Assert.Contains($"http://localhost:{port}", ReadProcFile(process, "cmdline"));
        }
        finally
        {
            process.Kill();
            listener.Stop();
        }
    }

    [Fact]
    public void ThrowsWhenWorkerNeverListens()
    {
        string engineFolder = Directory.CreateTempSubdirectory().FullName;
        // On Linux the backslashes are ordinary characters, so this is a single file directly
        // inside engineFolder.
        string worker = Path.Combine(engineFolder, "Design Automation\\Bin\\Das.Local.exe");
        // The script sleeps without ever listening, so the launch has to give up.
        File.WriteAllText(worker, "#!/bin/sh\nexec sleep 60\n");
        File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        try
        {
            // Assert.Throws passes only for exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => Launch(3106, engineFolder));
        }
        finally
        {
            // The sleeping script is still running after the failed launch and is killed here.
            AcDasLocalLauncher.Instance.DasLocalProcess().Kill();
            Directory.Delete(engineFolder, true);
        }
    }

    [Fact]
    public void ThrowsTimeoutWhileAnotherHoldsGlobalMutex()
    {
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var holder = new Thread(() =>
        {
            using (new GlobalMutex(-1))
            {
                held.Set();
                // The mutex stays held until the test thread sets release.
                release.Wait();
            }
        });
        holder.Start();
        held.Wait();
        try
        {
            Assert.Throws<TimeoutException>(() => Launch(3107, EngineFolder));
        }
        finally
        {
            // Setting release before Join lets the holder leave its using block; otherwise Join
            // would wait forever.
            release.Set();
            holder.Join();
        }
    }
}
