// Replacement for WMI's System.Management on systems other than Windows, where the package's classes
// throw PlatformNotSupportedException. It holds only what the launcher calls, and answers
// "SELECT CommandLine FROM Win32_Process WHERE ProcessId = N" from /proc/N/cmdline, with the
// arguments joined by spaces as Windows reports a command line.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    readonly string mQuery;

    public ManagementObjectSearcher(string queryString)
    {
        mQuery = queryString;
    }

    public ManagementObjectCollection Get()
    {
        Match match = Regex.Match(mQuery, @"^SELECT CommandLine FROM Win32_Process WHERE ProcessId = (\d+)$", RegexOptions.IgnoreCase);
        if (!match.Success)
            throw new NotSupportedException($"Query not supported: {mQuery}");

        var objects = new List<ManagementBaseObject>();
        string cmdline = $"/proc/{match.Groups[1].Value}/cmdline";
        if (File.Exists(cmdline))
        {
            string commandLine = string.Join(" ", File.ReadAllText(cmdline).TrimEnd('\0').Split('\0'));
            objects.Add(new ManagementBaseObject(new Dictionary<string, object> { ["CommandLine"] = commandLine }));
        }
        return new ManagementObjectCollection(objects);
    }

    public void Dispose()
    {
    }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    readonly List<ManagementBaseObject> mObjects;

    internal ManagementObjectCollection(List<ManagementBaseObject> objects)
    {
        mObjects = objects;
    }

    public IEnumerator GetEnumerator() => mObjects.GetEnumerator();

    public void Dispose()
    {
    }
}

public class ManagementBaseObject
{
    readonly Dictionary<string, object> mProperties;

    internal ManagementBaseObject(Dictionary<string, object> properties)
    {
        mProperties = properties;
    }

    public object this[string propertyName] => mProperties[propertyName];
}
