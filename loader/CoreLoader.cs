/*
 * The plug-in the till front program creates. It keeps its data directory and its own log file
 * there, loads CoreEntry from the Velnoren.Iiko.Core assembly beside it (or, after an update, from
 * cores/<version>/ under the data directory) and starts it with itself as the host.
 * The core's own log lines go to the console, the till's log; the loader's lines go to loader.log too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Resto.Front.Api;

namespace Velnoren.Iiko.Hosting;

public sealed class CoreLoader : IFrontPlugin, ICoreHost
{
    private const string CoreAssembly = "Velnoren.Iiko.Core";
    private readonly object _gate = new();
    private readonly List<string> _failed = new();
    private ICore? _core;
    private string _corePath;

    /// <summary>Data in VELNOREN_IIKO_DATA, else in the machine's application data.</summary>
    public CoreLoader() : this(Environment.GetEnvironmentVariable("VELNOREN_IIKO_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velnoren.Iiko")) { }

    public CoreLoader(string dataDirectory)
    {
        DataDirectory = dataDirectory;
        Directory.CreateDirectory(dataDirectory);
        _corePath = Path.Combine(Path.GetDirectoryName(typeof(CoreLoader).Assembly.Location)!, CoreAssembly + ".dll");
        WriteOwn(LogLevel.Information, "loader " + LoaderVersion + " starts", null);
        _core = Load(_corePath);
        _core.Start(this);
    }

    public string LoaderVersion => VersionOf(typeof(CoreLoader).Assembly);
    public string CoreVersion { get; private set; } = "";
    public string DataDirectory { get; }
    public IReadOnlyList<string> FailedCoreVersions { get { lock (_gate) return _failed.ToArray(); } }

    public void Log(LogLevel level, string message, Exception? error = null) =>
        Console.WriteLine(LoaderLog.Line(level, message, error));

    public bool RequestCoreUpdate(string version, out string refusal)
    {
        var path = Path.Combine(DataDirectory, "cores", version, CoreAssembly + ".dll");
        lock (_gate)
        {
            refusal = _failed.Contains(version) ? $"core {version} failed before"
                : !File.Exists(path) ? $"core {version} not found in {Path.GetDirectoryName(path)}" : "";
        }
        if (refusal.Length > 0) { WriteOwn(LogLevel.Warning, "update refused: " + refusal, null); return false; }
        ICore next;
        try { next = Load(path); }
        catch (Exception e)
        {
            lock (_gate) _failed.Add(version);
            refusal = $"core {version} cannot be loaded: {e.Message}";
            WriteOwn(LogLevel.Error, "update refused: " + refusal, e);
            return false;
        }
        // The request that asked for it is still running in the old core: switch after it.
        Task.Run(() => Switch(next, path, version));
        return true;
    }

    public void RequestHostRestart(string reason)
    {
        WriteOwn(LogLevel.Warning, "restart asked: " + reason, null);
        Task.Run(() => Switch(Load(_corePath), _corePath, null));
    }

    public void Dispose()
    {
        lock (_gate) { _core?.Stop(); _core = null; }
        WriteOwn(LogLevel.Information, "loader stopped", null);
    }

    private void Switch(ICore next, string path, string? version)
    {
        lock (_gate)
        {
            if (_core == null) return;
            _core.Stop();
            try
            {
                next.Start(this);
                (_core, _corePath) = (next, path);
                WriteOwn(LogLevel.Information, "core " + CoreVersion + " running", null);
            }
            catch (Exception e)
            {
                if (version != null) _failed.Add(version);
                WriteOwn(LogLevel.Error, "core " + (version ?? CoreVersion) + " did not start, previous core started again", e);
                _core = Load(_corePath);
                _core.Start(this);
            }
        }
    }

    /// <summary>CoreEntry of the core assembly at <paramref name="path"/>, in a context of its own so that versions may differ.</summary>
    private ICore Load(string path)
    {
        var context = new CoreContext(path);
        var assembly = context.LoadFromAssemblyPath(Path.GetFullPath(path));
        var core = (ICore)Activator.CreateInstance(assembly.GetType(CoreAssembly + ".CoreEntry", true)!)!;
        CoreVersion = VersionOf(assembly);
        return core;
    }

    private static string VersionOf(Assembly assembly) =>
        assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? assembly.GetName().Version?.ToString() ?? "0";

    private void WriteOwn(LogLevel level, string message, Exception? error)
    {
        var line = LoaderLog.Line(level, message, error);
        Console.WriteLine(line);
        lock (_gate) File.AppendAllText(Path.Combine(DataDirectory, LoaderLog.FileName), line + Environment.NewLine);
    }

    /// <summary>Loads a core's own dependencies from its folder; the loader and the till API stay shared.</summary>
    private sealed class CoreContext : AssemblyLoadContext
    {
        private readonly string _directory;

        public CoreContext(string path) { _directory = Path.GetDirectoryName(Path.GetFullPath(path))!; }

        protected override Assembly? Load(AssemblyName name)
        {
            var file = Path.Combine(_directory, name.Name + ".dll");
            return name.Name is "Velnoren.Iiko" or "Resto.Front.Api" || !File.Exists(file) ? null : LoadFromAssemblyPath(file);
        }
    }
}
