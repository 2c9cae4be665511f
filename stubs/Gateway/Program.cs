// Stand-in for the outside gateway server the core connects to, used only to run the core on this machine.
// It accepts the core's WebSocket, checks the hello token against settings.json and answers with the
// welcome, pings the core, prints every event, sends the requests typed on the console to the core and
// answers the core's own requests through Cloud from data.json.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velnoren.Gateway.Stub;

internal static class Program
{
    private static readonly string[] CoreRequests =
    {
        "order.create", "order.pay", "order.delete", "order.storno", "stock.apply", "settings.update",
        "waiter.auth", "waiter.logout", "waiter.orders", "waiter.apply", "ui.notify",
        "plugin.update", "plugin.logs", "plugin.restart",
    };

    private static readonly object ConsoleGate = new();
    private static readonly SemaphoreSlim SendLock = new(1, 1);
    // Our requests to the core by id, so a response is printed with the name it answers.
    private static readonly ConcurrentDictionary<Guid, string> Pending = new();
    private static volatile WebSocket? _core;
    private static JObject _settings = new();
    private static Cloud _cloud = null!;

    private static async Task Main(string[] args)
    {
        // Arguments: an optional ws:// address and an optional settings file path.
        _settings = Load(args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.Ordinal)) ?? "settings.json");
        _cloud = new Cloud(Load("data.json"), _settings, Print);
        var url = new Uri(args.FirstOrDefault(a => a.Contains("://")) ?? (string?)_settings["url"] ?? "ws://127.0.0.1:8790/till/v1/ws");
        var path = url.AbsolutePath.TrimEnd('/');
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{url.Host}:{url.Port}{path}/");
        listener.Start();
        Print($"gateway stub listening on {url}, type help");
        _ = Task.Run(() => AcceptLoop(listener, path));
        _ = Task.Run(PingLoop);
        while (true)
        {
            var line = Console.ReadLine();
            // Without a console (input closed) the stub keeps serving until it is stopped.
            if (line == null) { await Task.Delay(Timeout.Infinite); }
            else if (!await Command(line.Trim())) break;
        }
        listener.Stop();
    }

    private static JObject Load(string name)
    {
        // Next to the binary first (copied there by the project), then the working directory.
        var path = Path.IsPathRooted(name) ? name : Path.Combine(AppContext.BaseDirectory, name);
        if (!File.Exists(path)) path = Path.GetFullPath(name);
        using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }

    private static async Task AcceptLoop(HttpListener listener, string path)
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            if (context.Request.Url!.AbsolutePath.TrimEnd('/') != path || !context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }
            var socket = (await context.AcceptWebSocketAsync(null, TimeSpan.FromSeconds(15))).WebSocket;
            _ = Task.Run(() => Session(socket, context.Request.RemoteEndPoint));
        }
    }

    private static async Task Session(WebSocket socket, IPEndPoint? from)
    {
        try
        {
            var hello = await Receive(socket);
            if (hello == null || (string?)hello["type"] != "hello")
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "hello expected", CancellationToken.None);
                return;
            }
            // The token itself stays off the console.
            Print($"hello from {from}", new JObject(hello) { ["token"] = "***" });
            var token = (string?)_settings["token"] ?? "";
            var refusal = (int?)hello["protocol"] != 1 ? "protocol 1 expected"
                : token != "" && (string?)hello["token"] != token ? "token refused" : null;
            if (refusal != null)
            {
                Print("connection refused: " + refusal);
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, refusal, CancellationToken.None);
                return;
            }
            await Send(socket, new JObject
            {
                ["type"] = "welcome",
                ["pointId"] = _settings["pointId"],
                ["settings"] = _settings["welcome"],
                ["gateway"] = new JObject { ["version"] = _settings["version"] },
            });
            _core = socket;
            Print("welcome sent, core connected");
            while (await Receive(socket) is { } frame)
                await Dispatch(socket, frame);
        }
        catch (Exception e)
        {
            Print("connection error: " + e.Message);
        }
        finally
        {
            if (_core == socket) { _core = null; Print("core disconnected"); }
            if (socket.State == WebSocketState.CloseReceived)
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (WebSocketException) { }
            socket.Dispose();
        }
    }

    private static async Task Dispatch(WebSocket socket, JObject frame)
    {
        switch ((string?)frame["type"])
        {
            case "event":
                var name = (string?)frame["name"] ?? "";
                var payload = frame["payload"] as JObject ?? new JObject();
                Print($"event {name} at {frame["at"]}", payload);
                _cloud.OnEvent(name, payload);
                break;
            case "request":
                var reply = new JObject { ["type"] = "response", ["id"] = frame["id"] };
                try
                {
                    Print($"core asks {frame["name"]}", frame["payload"]);
                    reply["ok"] = true;
                    reply["payload"] = _cloud.Answer((string?)frame["name"] ?? "", frame["payload"] as JObject ?? new JObject());
                }
                catch (Exception e)
                {
                    reply["ok"] = false;
                    reply["error"] = new JObject { ["code"] = (e as CloudError)?.Code ?? "internal", ["message"] = e.Message };
                }
                Print($"answer to {frame["name"]}", reply);
                await Send(socket, reply);
                break;
            case "response":
                Guid.TryParse((string?)frame["id"], out var id);
                Print($"response to {(Pending.TryRemove(id, out var asked) ? asked : "unknown request " + frame["id"])}", frame);
                break;
            case "ping":
                await Send(socket, new JObject { ["type"] = "pong" });
                break;
            case "pong":
                break;
            default:
                Print("unexpected frame", frame);
                break;
        }
    }

    private static async Task PingLoop()
    {
        var every = TimeSpan.FromSeconds((int?)_settings["pingSeconds"] ?? 20);
        while (true)
        {
            await Task.Delay(every);
            if (_core is { } socket)
                try { await Send(socket, new JObject { ["type"] = "ping" }); } catch (Exception e) { Print("ping failed: " + e.Message); }
        }
    }

    private static async Task<bool> Command(string line)
    {
        var space = line.IndexOf(' ');
        var name = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (name)
        {
            case "":
                return true;
            case "quit":
                return false;
            case "help":
                Print("console: <request> <json payload> sends a request to the core, e.g. plugin.logs {\"lines\":20}\n" +
                      "  core requests: " + string.Join(", ", CoreRequests) + "\n" +
                      "  pair <code> [device label]  links a waiter phone to a pairing code shown on the till\n" +
                      "  help, quit");
                return true;
            case "pair":
                var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) Print("usage: pair <code> [device label]");
                else Print(_cloud.Pair(parts[0], parts.Length > 1 ? parts[1] : null));
                return true;
        }
        JObject payload;
        try { payload = rest == "" ? new JObject() : JObject.Parse(rest); }
        catch (JsonException e) { Print("payload is not a JSON object: " + e.Message); return true; }
        if (_core is not { } socket) { Print("core not connected"); return true; }
        var id = Guid.NewGuid();
        Pending[id] = name;
        _cloud.OnSent(name, payload);
        try { await Send(socket, new JObject { ["type"] = "request", ["id"] = id, ["name"] = name, ["payload"] = payload }); }
        catch (Exception e) { Pending.TryRemove(id, out _); Print("not sent: " + e.Message); }
        return true;
    }

    private static async Task Send(WebSocket socket, JObject frame)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToString(Formatting.None));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await SendLock.WaitAsync(timeout.Token);
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, timeout.Token); }
        finally { SendLock.Release(); }
    }

    // Null when the peer closed the socket.
    private static async Task<JObject?> Receive(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        using var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(message.ToArray()))) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }

    internal static void Print(string title, JToken? json = null)
    {
        lock (ConsoleGate)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {title}");
            if (json != null)
                Console.WriteLine("    " + json.ToString(Formatting.Indented).Replace("\n", "\n    "));
        }
    }
}
