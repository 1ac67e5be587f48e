/*
 * Holds settings forwarded to the launched server; parallelism defaults to a quarter of the
 * processor count, minimum one.
 */
using System;

namespace AcDasLocalLauncherLib;

public class DasLocalConfiguration
{
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan JobTimeout { get; set; } = TimeSpan.FromMinutes(10);
    public int MaxParallelism { get; set; } = Math.Max(1, Environment.ProcessorCount/4);
    public int PreferredPort { get; set; } = 3000;
}
