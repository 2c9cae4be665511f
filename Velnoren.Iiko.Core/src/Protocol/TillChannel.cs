/*
 * Runs a reconnecting WebSocket client to the gateway. Each session sends hello and requires a
 * welcome within ten seconds, then reads frames in one loop while a separate task sends queued
 * events. Events wait in a bounded, lock-guarded list that survives reconnects. Gateway requests
 * run on the thread pool under an in-flight counter that drain mode uses to refuse new work, and
 * our own requests are matched to their responses by id through a shared dictionary. All socket
 * writes pass one semaphore; Start launches the loop and Dispose stops it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core.Protocol;

/// <summary>
/// Handles each gateway request; a failed HandlerResult and a thrown exception both become an error
/// response. The token is cancelled when the session ends.
/// </summary>
internal interface IRequestHandler
{
    Task<HandlerResult> HandleAsync(InboundRequest request, CancellationToken ct);
}

internal sealed class InboundRequest
{
    public InboundRequest(Guid id, string name, JObject payload)
    {
        Id = id;
        Name = name;
        Payload = payload;
    }

    public Guid Id { get; }
    public string Name { get; }
    public JObject Payload { get; }
}

// Остаток товарной позиции.
internal sealed class StockItem
{
    public Guid ProductId { get; set; }
    public Guid? SizeId { get; set; }
    public decimal Amount { get; set; }
    public string? OperationAt { get; set; }
}

// Итог обработки входящего запроса: либо payload, либо ошибка.
internal sealed class HandlerResult
{
    /// <summary>
    /// ExecuteAsync checks Error alone: a null Error means success, and Ok(null) still sends an
    /// empty JSON object as payload.
    /// </summary>
    private HandlerResult(object? payload, TillError? error) { Payload = payload; Error = error; }

    public object? Payload { get; }
    public TillError? Error { get; }

    public static HandlerResult Ok(object? payload) => new(payload, null);
    public static HandlerResult Fail(TillError error) => new(null, error);
}

// WebSocket-клиент канала гейтвея: hello → welcome, дальше кадры протокола, переподключение с экспоненциальным
// backoff. Исходящие события копятся в очереди, пока соединения нет, и досылаются при переподключении.
internal sealed class TillChannel : IDisposable
{
    /// <summary>
    /// Cap on queued events: once 1000 are waiting, adding a new non-coalesced event drops the
    /// oldest one first.
    /// </summary>
    private const int MaxPending = 1000;

    private readonly Uri _uri;
    private readonly Func<PluginHello> _hello;
    private readonly IRequestHandler _handler;
    private readonly Action<LogLevel, string, Exception?> _log;

    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// A WebSocket allows only one send at a time, so every frame goes through this lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Released once for each newly added event but not for coalesced replacements. Spare counts
    /// left after overflow drops only cause an extra empty check in the sender.
    /// </summary>
    private readonly SemaphoreSlim _pendingSignal = new(0);
    private readonly object _pendingGate = new();
    /// <summary>
    /// Queued events with their optional coalesce key and after-send callback. The queue outlives
    /// sessions, so events published while offline go out on the next connection.
    /// </summary>
    private readonly LinkedList<(string? Key, TillEvent Event, Action? Sent)> _pending = new();
    /// <summary>
    /// Outstanding outgoing requests by id. The read loop completes one when a matching response
    /// arrives, and SessionAsync fails them all when the session ends.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<JObject>> _requests = new();

    private Task? _loop;
    /// <summary>
    /// Socket of the current or last session, volatile so RequestAsync on other threads sees the
    /// newest one. It is not cleared when a session ends, so Connected also checks the socket state
    /// and Welcome.
    /// </summary>
    private volatile ClientWebSocket? _socket;
    /// <summary>
    /// Incremented for every incoming request in Dispatch. It is decremented after the reply
    /// attempt, whether the request was executed or refused.
    /// </summary>
    private int _inFlight;
    /// <summary>
    /// A 0/1 flag, set with Interlocked and read with Volatile.
    /// </summary>
    private int _draining;

    public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromSeconds(30);

    public TillChannel(Uri uri, Func<PluginHello> hello, IRequestHandler handler, Action<LogLevel, string, Exception?> log)
    {
        _uri = uri;
        _hello = hello;
        _handler = handler;
        _log = log;
    }

    /// <summary>
    /// True only between a welcome and the end of that session, because RunAsync clears Welcome
    /// after every session.
    /// </summary>
    public bool Connected => _socket?.State == WebSocketState.Open && Welcome != null;
    public GatewayWelcome? Welcome { get; private set; }

    // Входящие запросы в обработке; при drain новые отвергаются.
    public int InFlight => Volatile.Read(ref _inFlight);
    public bool Draining => Volatile.Read(ref _draining) != 0;

    // Включить drain и дождаться, пока in-flight дойдёт до нуля; false — истёк timeout.
    public bool Drain(TimeSpan timeout)
    {
        // The flag is set before the count is checked, so requests dispatched from now on are
        // refused while those already counted finish. The loop polls every 20 ms and blocks the
        // caller. A zero timeout just reports whether nothing is in flight at that moment.
        Interlocked.Exchange(ref _draining, 1);
        var deadline = DateTime.UtcNow + timeout;
        while (InFlight > 0)
        {
            if (DateTime.UtcNow >= deadline)
                return false;
            Thread.Sleep(20);
        }
        return true;
    }

    // Канал поднят: получен welcome.
    public event Action? Established;

    public void Start() => _loop = Task.Run(RunAsync);

    // Событие в очередь. С coalesceKey — заменяет стоящее в очереди событие с тем же ключом: действительно только
    // последнее.
    public void Publish(string name, object payload, string? coalesceKey = null) => Enqueue(name, payload, coalesceKey, null);

    // Событие с обратным вызовом после отправки в сокет.
    public void PublishTracked(string name, object payload, Action sent) => Enqueue(name, payload, null, sent);

    private void Enqueue(string name, object payload, string? coalesceKey, Action? sent)
    {
        // The event is created, and so timestamped, at publish time rather than at send time.
        var ev = new TillEvent(name, payload);
        lock (_pendingGate)
        {
            // A coalesced event overwrites the earlier one in place: it keeps that queue position
            // but takes the new id, timestamp, payload and callback. It returns before the signal
            // because the queue length is unchanged. For example, publishing key A twice while
            // offline leaves one A event with the second payload.
            if (coalesceKey != null)
            {
                for (var node = _pending.First; node != null; node = node.Next)
                    if (node.Value.Key == coalesceKey)
                    {
                        node.Value = (coalesceKey, ev, sent);
                        return;
                    }
            }

            // Overflow drops the head, which may be a tracked event; its callback then never runs.
            if (_pending.Count >= MaxPending)
            {
                _pending.RemoveFirst();
                _log(LogLevel.Warning, "till channel: pending events overflow, oldest dropped", null);
            }

            _pending.AddLast((coalesceKey, ev, sent));
        }
        _pendingSignal.Release();
    }

    // Наш исходящий запрос — с таймаутом. Код отказа шлюза доезжает как GatewayRequestException.
    public async Task<JObject> RequestAsync(string name, object payload, TimeSpan timeout)
    {
        // The socket is read once, so the send uses the same session that Connected just checked.
        var socket = _socket;
        if (socket == null || !Connected)
            throw new IOException("шлюз Veya не на связи");

        var request = new OutboundRequest(name, payload);
        // RunContinuationsAsynchronously keeps the awaiting caller's code off the read-loop thread
        // that completes the reply.
        var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a fast response can't arrive before the id is
        // known.
        _requests[request.Id] = reply;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // One token bounds both the send and the wait for the reply. It also fires when the
            // channel is disposed, and that ends the wait with the same TimeoutException.
            cts.CancelAfter(timeout);
            await SendAsync(socket, request, cts.Token).ConfigureAwait(false);
            // If the token has already fired, Register runs the callback at once, so an expired
            // timeout still fails the wait.
            using var timer = cts.Token.Register(() => reply.TrySetException(new TimeoutException("шлюз Veya не ответил")));
            var response = await reply.Task.ConfigureAwait(false);
            // A frame with ok true returns its payload object, or an empty object if payload is
            // missing or not an object. Any other frame is treated as a refusal.
            if (response.Value<bool?>("ok") is true)
                return response["payload"] as JObject ?? new JObject();

            var error = response["error"] as JObject;
            // A missing code or message falls back to generic values, so the exception always has
            // a code.
            throw new GatewayRequestException(error?.Value<string>("code") ?? "error", error?.Value<string>("message") ?? "шлюз отказал");
        }
        finally
        {
            // The entry is removed on success, refusal, timeout and disconnect alike, so a late
            // response finds nothing and is ignored.
            _requests.TryRemove(request.Id, out _);
        }
    }

    public void Dispose()
    {
        // Cancelling first stops RunAsync from retrying. Aborting the socket then breaks a pending
        // receive, and the loop gets up to five seconds to finish.
        _stop.Cancel();
        try { _socket?.Abort(); _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _socket?.Dispose();
    }

    // ---- connection loop ----

    private async Task RunAsync()
    {
        // After each session the delay doubles up to MaxBackoff; with the default cap the waits
        // are 1, 2, 4, 8, 16, 30, 30 seconds.
        var backoff = TimeSpan.FromSeconds(1);
        while (!_stop.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            // Errors are logged only while running. When stopping, the filter lets the exception
            // escape and end the loop task, and Dispose swallows it as an AggregateException.
            try
            {
                await SessionAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (!_stop.IsCancellationRequested)
            {
                _log(LogLevel.Warning, "till channel down", e);
            }

            // Welcome is cleared after every session, clean or not, so Connected turns false and
            // RequestAsync refuses until the next welcome.
            Welcome = null;
            if (_stop.IsCancellationRequested)
                return;

            // A session that lasted over a minute resets the delay to 1 s, so a long-stable link
            // reconnects quickly. The next attempt after that waits 2 s.
            if (DateTime.UtcNow - started > TimeSpan.FromMinutes(1))
                backoff = TimeSpan.FromSeconds(1); // держалось минуту — значит, не флап

            // Cancellation during the wait leaves the loop.
            try { await Task.Delay(backoff, _stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
        }
    }

    private async Task SessionAsync(CancellationToken ct)
    {
        using var socket = new ClientWebSocket();
        // Protocol-level keep-alive frames go out every 15 s, separately from the ping/pong frames
        // handled in Dispatch.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        await socket.ConnectAsync(_uri, ct).ConfigureAwait(false);
        // The socket is published only after connecting, so RequestAsync never sees one still
        // opening. Connected stays false until Welcome is set below.
        _socket = socket;

        // The hello is built fresh through the callback on every connection, so changed values go
        // out after a reconnect.
        await SendAsync(socket, _hello(), ct).ConfigureAwait(false);

        using (var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The ten-second limit covers only the first frame. A timeout cancels the receive, and
            // the exception ends the session and leads to a reconnect.
            helloTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            var first = await ReceiveAsync(socket, helloTimeout.Token).ConfigureAwait(false)
                        ?? throw new IOException("шлюз закрыл канал до welcome");
            // The gateway must answer hello with a welcome before anything else; any other first
            // frame type ends the session.
            var welcome = first.ToObject<GatewayWelcome>(Json.Serializer);
            if (welcome?.Type != "welcome")
                throw new IOException("ждали welcome, пришло " + first["type"]);
            Welcome = welcome;
        }

        _log(LogLevel.Information, $"till channel up, point {Welcome.PointId}", null);
        // Handlers run on this thread before the event sender starts, so they finish before any
        // queued event is sent.
        Established?.Invoke();

        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Queued events are sent by a separate task while this one reads frames. The session token
        // stops the sender once reading ends.
        var sender = Task.Run(() => SendPendingAsync(socket, session.Token));
        try
        {
            while (true)
            {
                var frame = await ReceiveAsync(socket, session.Token).ConfigureAwait(false);
                // A close frame ends the session normally, and RunAsync reconnects after the
                // backoff.
                if (frame == null)
                    break;
                Dispatch(socket, frame, session.Token);
            }
        }
        finally
        {
            // This stops the sender, fails every outstanding outgoing request with an IOException,
            // and then waits for the sender. An event caught mid-send has already been put back at
            // the head of the queue.
            session.Cancel();
            foreach (var reply in _requests.Values)
                reply.TrySetException(new IOException("связь со шлюзом Veya прервалась"));
            try { await sender.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    }

    private void Dispatch(ClientWebSocket socket, JObject frame, CancellationToken ct)
    {
        switch ((string?)frame["type"])
        {
            // Входящий запрос выполняется асинхронно — чтение сокета не блокируется.
            case "request":
                // An id that isn't a GUID throws out of the read loop and ends the session; a
                // missing payload becomes an empty object.
                var request = new InboundRequest((Guid)frame["id"]!, (string)frame["name"]!, frame["payload"] as JObject ?? new JObject());
                // The count rises before the flag is read, while Drain sets the flag before
                // reading the count. So either the request is refused, or Drain waits for it. A
                // refusal replies core_stopping without calling the handler.
                Interlocked.Increment(ref _inFlight);
                if (Volatile.Read(ref _draining) != 0)
                    _ = RefuseAsync(socket, request, ct);
                else
                    _ = Task.Run(() => ExecuteAsync(socket, request, ct));
                break;

            case "response":
                // Responses with an unknown or unparsable id are ignored, such as those arriving
                // after RequestAsync gave up.
                if (Guid.TryParse((string?)frame["id"], out var id) && _requests.TryGetValue(id, out var reply))
                    reply.TrySetResult(frame);
                break;

            case "ping":
                // The pong goes through the shared send lock without holding up the read loop.
                _ = SendAsync(socket, new Ping("pong"), ct);
                break;

            case "pong":
                break;

            default:
                _log(LogLevel.Warning, "till channel: unexpected frame " + frame["type"], null);
                break;
        }
    }

    private async Task ExecuteAsync(ClientWebSocket socket, InboundRequest request, CancellationToken ct)
    {
        try
        {
            // Исключение обработчика отдаём как error-ответ, а не пробрасываем.
            object response;
            try
            {
                var result = await _handler.HandleAsync(request, ct).ConfigureAwait(false);
                // A null success payload becomes an empty object, so the frame always carries
                // payload.
                response = result.Error == null
                    ? new ResponseOk(request.Id, result.Payload ?? new object())
                    : new ResponseError(request.Id, result.Error);
            }
            catch (Exception e)
            {
                _log(LogLevel.Error, "request " + request.Name + " failed", e);
                response = new ResponseError(request.Id, TillError.Internal(e));
            }
            await ReplyAsync(socket, request, response, ct).ConfigureAwait(false);
        }
        finally
        {
            // The count drops only after the reply attempt, so Drain also waits for responses to
            // be sent.
            Interlocked.Decrement(ref _inFlight);
        }
    }

    // Запрос во время drain: отвечаем core_stopping без выполнения команды.
    private async Task RefuseAsync(ClientWebSocket socket, InboundRequest request, CancellationToken ct)
    {
        try
        {
            await ReplyAsync(socket, request, new ResponseError(request.Id, TillError.Stopping()), ct).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
        }
    }

    private async Task ReplyAsync(ClientWebSocket socket, InboundRequest request, object response, CancellationToken ct)
    {
        // A failed send is logged rather than thrown, because Dispatch discards these tasks and no
        // caller awaits them.
        try { await SendAsync(socket, response, ct).ConfigureAwait(false); }
        catch (Exception e) { _log(LogLevel.Warning, "response to " + request.Name + " not sent", e); }
    }

    private async Task SendPendingAsync(ClientWebSocket socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            (string? Key, TillEvent? Event, Action? Sent) next;
            lock (_pendingGate)
            {
                // The head is taken under the lock and sent outside it, so publishers never wait
                // on the network.
                if (_pending.First == null)
                {
                    next = default;
                }
                else
                {
                    next = _pending.First.Value;
                    _pending.RemoveFirst();
                }
            }

            if (next.Event == null)
            {
                // This waits for the next enqueue. Cancellation here throws
                // OperationCanceledException, which SessionAsync absorbs.
                await _pendingSignal.WaitAsync(ct).ConfigureAwait(false);
                continue;
            }

            try
            {
                await SendAsync(socket, next.Event, ct).ConfigureAwait(false);
            }
            catch
            {
                // Отправка прервалась — событие возвращается на место.
                lock (_pendingGate) { _pending.AddFirst(next); }
                // Rethrowing ends the sender and leaves the later events queued in order behind
                // the returned one.
                throw;
            }

            // The callback runs once the frame has been handed to the socket, not on any
            // confirmation from the gateway. Its exceptions are logged so the sender keeps going.
            if (next.Sent != null)
            {
                try { next.Sent(); }
                catch (Exception e) { _log(LogLevel.Warning, "till channel: after-send of " + next.Event.Name + " failed", e); }
            }
        }
    }

    private async Task SendAsync(ClientWebSocket socket, object frame, CancellationToken ct)
    {
        // The frame is serialized before the lock is taken, so the lock is held only for the write
        // itself.
        var bytes = Encoding.UTF8.GetBytes(Json.Serialize(frame));
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // Возвращает null, когда сокет закрылся.
    private static async Task<JObject?> ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Fragments are read into a 16 KB buffer and joined. A message over 4 MB aborts with an
        // IOException, which ends the session.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A close frame returns null even when parts of a message were already read.
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
            if (message.Length > 4 * 1024 * 1024)
                throw new IOException("кадр шлюза больше 4 МБ");
        }
        while (!result.EndOfMessage);

        // Dates stay strings here too, matching the serializer settings. Invalid JSON or a
        // non-object frame throws and ends the session.
        using var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(message.ToArray()))) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }
}
