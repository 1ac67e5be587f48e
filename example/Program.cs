// Starts, or reuses, the local worker of the engine folder given on the command line:
// dotnet run --project example -- ENGINE_FOLDER [PREFERRED_PORT]
using System;
using System.Collections.Generic;
using AcDasLocalLauncherLib;

var config = new DasLocalConfiguration();
if (args.Length > 1)
    config.PreferredPort = int.Parse(args[1]);

var (url, apiKey, process) = AcDasLocalLauncher.Instance.Launch(args[0], config, new Dictionary<string, string>());
Console.WriteLine($"URL: {url}");
Console.WriteLine($"Key: {apiKey}");
Console.WriteLine($"Process: {process.Id}");
