/*
 * What the loader and a core assembly agree on: the core's entry (ICore), the services the loader
 * offers it (ICoreHost) and the log levels.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Hosting;

public enum LogLevel { Information, Warning, Error }

/// <summary>A core assembly's entry point, created by the loader.</summary>
public interface ICore
{
    bool IsIdle { get; }
    void Start(ICoreHost host);
    void Stop();
}

/// <summary>What the loader offers the core it runs.</summary>
public interface ICoreHost
{
    string LoaderVersion { get; }
    string CoreVersion { get; }
    string DataDirectory { get; }
    IReadOnlyList<string> FailedCoreVersions { get; }
    void Log(LogLevel level, string message, Exception? error = null);
    /// <summary>Switches to core <paramref name="version"/>; false with the reason when it can't be loaded.</summary>
    bool RequestCoreUpdate(string version, out string refusal);
    /// <summary>Stops the core and starts it again.</summary>
    void RequestHostRestart(string reason);
}
