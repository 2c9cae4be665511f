/*
 * The gateway channel end to end: a WebSocket peer in the test stands for the gateway, takes the
 * core's hello, answers with a welcome, sees what the core publishes after that and gets the
 * answer to a request it sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Velnoren.Iiko.Tests
{
    /// <summary>
    /// One test drives the core through a live WebSocket. An HttpListener on a free loopback port
    /// takes the core's connection, and Send and Receive move single JSON text messages over it.
    /// The 20-second token bounds every wait, so a core that stays silent fails the test instead of
    /// hanging it.
    /// </summary>
    public sealed class ChannelTests
    {
        [Fact]
        public async Task CoreSaysHelloPublishesTheTillAndAnswersRequests()
        {
            var port = Front.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            // The listener is started before Front builds the core, so the core's connection to
            // this port has a listener to reach.
            listener.Start();
            using var front = new Front(new Uri($"ws://127.0.0.1:{port}/till/v1/ws"), "secret");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            // GetContextAsync takes no token, so WaitAsync puts the 20-second limit on waiting for
            // the core to connect.
            var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
            Assert.Equal("/till/v1/ws", context.Request.Url!.AbsolutePath);
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;

            var hello = await Receive(socket, timeout.Token);
            Assert.Equal("hello", (string)hello["type"]);
            Assert.Equal("secret", (string)hello["token"]);
            Assert.Equal(front.Host.CoreVersion, (string)hello["core"]["version"]);

            await Send(socket, new { type = "welcome", pointId = Guid.NewGuid(), settings = new { modifierSchemes = true } }, timeout.Token);
            var requestId = Guid.NewGuid();
            // The request is sent straight after the welcome. The loop below accepts the response
            // and the events in whatever order the core sends them.
            await Send(socket, new { type = "request", id = requestId, name = "ui.notify", payload = new { level = "info", text = "со шлюза" } }, timeout.Token);

            var events = new HashSet<string>();
            JObject response = null;
            var wanted = new[] { "stock.snapshot", "till.prices", "till.modifiers", "till.dictionaries", "shift.changed" };
            // Reads until both the response and all five event names have come; other frame types
            // and extra events are passed over.
            while (response == null || !events.IsSupersetOf(wanted))
            {
                var frame = await Receive(socket, timeout.Token);
                if ((string)frame["type"] == "event") events.Add((string)frame["name"]);
                else if ((string)frame["type"] == "response") response = frame;
            }
            Assert.Equal(requestId, (Guid)response["id"]);
            Assert.True((bool)response["ok"]);
            // The notify text reaches the till with a "[Veya] " prefix.
            Assert.Contains("[Veya] со шлюза", front.State.Messages);
        }

        /// <summary>
        /// The whole JSON goes out as one text frame marked as the end of the message.
        /// </summary>
        internal static async Task Send(WebSocket socket, object frame, CancellationToken ct) =>
            await socket.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(frame)), WebSocketMessageType.Text, true, ct);

        internal static async Task<JObject> Receive(WebSocket socket, CancellationToken ct)
        {
            // Reads in 64 KiB pieces and appends each one until EndOfMessage, so a message larger
            // than the buffer still comes back whole.
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, ct);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
        }
    }
}
