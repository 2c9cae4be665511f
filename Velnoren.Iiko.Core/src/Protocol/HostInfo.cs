/*
 * Builds the host part of the hello from the running process: its UTC start time, how many core
 * assemblies are loaded, and the folder of the loader assembly. Assemblies are matched by exact
 * simple name, so a core count above one shows repeated loads into the same domain. Each probe
 * that can fail falls back instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Velnoren.Iiko.Core.Protocol;

// host хэлло: про процесс плагина и hosting.
internal sealed class HostInfo
{
    // UTC-время запуска процесса.
    public string StartedAt { get; set; } = Json.Now();

    // Сколько сборок ядра загружено в домене.
    public int CoreAssemblies { get; set; }

    // Каталог сборки загрузчика; null — поле не шлётся.
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string? LoaderDirectory { get; set; }

    // Снимок процесса — дёшево.
    public static HostInfo Current()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        string? loaderDirectory = null;
        try
        {
            // The first loaded match wins. A missing assembly or an empty location leaves the
            // directory null, which drops the field from the JSON.
            var location = assemblies.FirstOrDefault(a => a.GetName().Name == "Velnoren.Iiko")?.Location;
            if (!string.IsNullOrEmpty(location))
                loaderDirectory = Path.GetDirectoryName(location);
        }
        catch (NotSupportedException)
        {
            // сборка из потока — location недоступна
        }

        DateTime startedAt;
        try { using var process = Process.GetCurrentProcess(); startedAt = process.StartTime.ToUniversalTime(); }
        catch (Exception) { startedAt = DateTime.UtcNow; } // нет прав на справки процесса — лучше так, чем упасть
        return new HostInfo
        {
            StartedAt = Json.Timestamp(startedAt),
            CoreAssemblies = assemblies.Count(a => a.GetName().Name == "Velnoren.Iiko.Core"),
            LoaderDirectory = loaderDirectory,
        };
    }
}
