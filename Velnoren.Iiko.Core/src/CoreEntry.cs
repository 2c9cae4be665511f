/*
 * Start wraps the host in a recording host with a 2000-entry log ring, then builds and starts a
 * runtime from it, the till, the local gateway and a token reader. Stop disposes that runtime.
 */
using System;
using System.IO;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core;

/// <summary>Core assembly entry point.</summary>
public sealed class CoreEntry : ICore
{
    private static readonly Uri Gateway = new("ws://127.0.0.1:8790/till/v1/ws");
    private CoreRuntime? _runtime;

    /// <summary>
    /// With no runtime, before Start or after Stop, the core reports itself idle.
    /// </summary>
    public bool IsIdle => _runtime?.IsIdle ?? true;

    public void Start(ICoreHost host)
    {
        var rec = new RecordingHost(host, new LogRing(2000));
        var runtime = new CoreRuntime(rec,
            new IikoTill(rec.Log),  // till touch -> log ring
            Gateway,
            ReadToken);
        runtime.Start();
        _runtime = runtime;
        host.Log(LogLevel.Information, $"core started (loader {host.LoaderVersion})", null);
    }

    public void Stop()
    {
        _runtime?.Dispose();
        _runtime = null;
    }

    private static string ReadToken()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galrara", "till.token");
        // A missing file yields an empty token, and surrounding whitespace such as a trailing
        // newline is trimmed.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }
}
