/*
 * Defines the hello frame the plugin sends first on every connection, with its component versions,
 * platform, terminal and host parts. Type and protocol number are fixed read-only values. The
 * other members default to empty or "0" values, so a default-built hello has no null fields.
 * FailedCoreVersions is the one field left out of the JSON while it is null.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Protocol;

internal sealed class ComponentVersion
{
    public ComponentVersion(string version) { Version = version; }

    public string Version { get; }
}

internal sealed class IikoInfo
{
    public string FrontVersion { get; set; } = "";
    public string ApiVersion { get; set; } = "V9";
}

internal sealed class TerminalInfo
{
    public Guid TerminalGroupId { get; set; }
    public Guid TerminalId { get; set; }
    public bool IsMainTerminal { get; set; }
}

internal sealed class PluginHello
{
    public string Type => "hello";
    public int Protocol => 1;
    public string Token { get; set; } = "";
    public ComponentVersion Loader { get; set; } = new("0");
    public ComponentVersion Core { get; set; } = new("0");
    public IikoInfo Iiko { get; set; } = new();
    public TerminalInfo Terminal { get; set; } = new();
    public IReadOnlyList<string> Capabilities { get; set; } = System.Array.Empty<string>();
    public HostInfo Host { get; set; } = new();

    // null — поле не шлётся.
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public IReadOnlyList<string>? FailedCoreVersions { get; set; }
}
