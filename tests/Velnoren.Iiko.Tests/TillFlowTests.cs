/*
 * The till's own flows against a gateway peer in the test: what the core publishes when the
 * cashier works the till, and the buttons the core adds, with the stand-in's dialogs answered
 * through the console. The peer answers the core's requests from what they carry.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Host;
using Xunit;

namespace Velnoren.Iiko.Tests
{
    /// <summary>A connected gateway: welcome with the given settings, answers by request name, every event kept.</summary>
    internal sealed class GatewayPeer : IDisposable
    {
        /// <summary>
        /// The till front whose core connects to this peer's socket.
        /// </summary>
        public readonly Front Front;
        /// <summary>
        /// Every event frame in arrival order. It is a concurrent queue because the receive loop
        /// adds to it while test threads scan it.
        /// </summary>
        public readonly ConcurrentQueue<JObject> Events = new();
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Cancels itself after 30 seconds, which ends the receive loop even if Dispose never runs.
        /// </summary>
        private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(30));

        public GatewayPeer(object settings, Func<string, JObject, object> answer)
        {
            // The listener takes the whole root of a free loopback port, so it accepts the core's
            // /till/v1/ws path on that port.
            var port = Front.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Front = new Front(new Uri($"ws://127.0.0.1:{port}/till/v1/ws"));
            var connected = new TaskCompletionSource();
            // Serves one connection. It accepts the first request as a WebSocket, reads the core's
            // first frame without looking at it, and sends the welcome with a new point id and the
            // given settings. It then queues event frames and answers request frames with ok, the
            // same id, and whatever answer returns. Any other frame type is ignored.
            _ = Task.Run(async () =>
            {
                var socket = (await (await _listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                await ChannelTests.Receive(socket, _stop.Token);
                await ChannelTests.Send(socket, new { type = "welcome", pointId = Guid.NewGuid(), settings }, _stop.Token);
                connected.SetResult();
                while (!_stop.IsCancellationRequested)
                {
                    var frame = await ChannelTests.Receive(socket, _stop.Token);
                    if ((string)frame["type"] == "event") Events.Enqueue(frame);
                    else if ((string)frame["type"] == "request")
                        await ChannelTests.Send(socket, new { type = "response", id = frame["id"], ok = true, payload = answer((string)frame["name"], (JObject)frame["payload"]) }, _stop.Token);
                }
            });
            // The constructor returns only after the welcome has gone out and a till.dictionaries
            // event has arrived, each within 10 seconds.
            Assert.True(connected.Task.Wait(TimeSpan.FromSeconds(10)), "the core did not connect");
            // The dictionaries go out after the core has taken the welcome's settings.
            Assert.True(SpinWait.SpinUntil(() => Events.Any(e => (string)e["name"] == "till.dictionaries"), TimeSpan.FromSeconds(10)), "the core took no welcome");
        }

        /// <summary>Waits for an event that matches.</summary>
        public JObject Event(string name, Func<JObject, bool> match)
        {
            // Polls every 50 ms for up to 10 seconds. Each pass scans the whole queue, so an event
            // that arrived before the call also matches.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < until)
            {
                var found = Events.FirstOrDefault(e => (string)e["name"] == name && match((JObject)e["payload"]));
                if (found != null) return (JObject)found["payload"];
                Thread.Sleep(50);
            }
            throw new TimeoutException("no " + name);
        }

        /// <summary>Presses the core's button with the dialogs answered by these lines; what the till showed.</summary>
        public string Press(string caption, Guid? orderId, string answers)
        {
            // Dialogs read their answers line by line from the given text, and whatever they print
            // is captured. Single throws unless exactly one button has the caption. Standard
            // output is restored even when the press throws.
            var shown = new StringWriter();
            Console.SetIn(new StringReader(answers));
            Console.SetOut(shown);
            try { Front.State.Press(Front.State.Buttons.Single(b => b.Caption == caption), orderId); }
            finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
            return shown.ToString();
        }

        public void Dispose()
        {
            // The front is disposed before the receive loop is cancelled and the listener closed.
            Front.Dispose();
            _stop.Cancel();
            _listener.Close();
        }
    }

    public sealed class TillFlowTests
    {
        /// <summary>
        /// The welcome settings for most tests. loyaltyDiscountTypeId names the bonus discount type
        /// the core watches.
        /// </summary>
        private static readonly object Settings = new { receipts = true, receiptSums = true, waiterEnabled = true, loyaltyDiscountTypeId = Ids.Bonus };

        /// <summary>
        /// Answers every request with an empty payload.
        /// </summary>
        private static JObject Nothing(string name, JObject payload) => new();

        /// <summary>
        /// Builds the order as a cashier would: PIN sign-in, personal session, a new order, and
        /// then one item per product. It does not go through the core's order.create.
        /// </summary>
        internal static Guid CashierOrder(FrontState till, params Guid[] products)
        {
            till.LoginByPin(Ids.CashierPin);
            till.SetPersonalSession(true);
            var id = till.CreateOrder(1);
            foreach (var product in products) till.AddItem(id, product);
            return id;
        }

        [Fact]
        public void TheCashiersStornoIsReportedAndTheCoresOwnIsNot()
        {
            using var peer = new GatewayPeer(Settings, Nothing);
            // The core's own order is paid and then storned through order.storno. After that, a
            // cashier order is paid in cash on the till.
            var own = peer.Front.CreatePaid("VEY-30", Ids.BorschtPrice, Ids.Borscht);
            peer.Front.Ok("order.storno", new { refundId = Guid.NewGuid(), iikoOrderId = own });
            var id = CashierOrder(peer.Front.State, Ids.Borscht, Ids.Caesar);
            peer.Front.State.Pay(id, Ids.Cash);

            // The receipt total is the sum of the two prices.
            Assert.Equal(Ids.BorschtPrice + Ids.CaesarPrice, (long)peer.Event("till.receipt", r => (Guid)r["iikoOrderId"] == id)["total"]);
            var storno = peer.Front.State.Storno(id, Ids.Cash);
            // The cashier's storno on the till is published as order.observed with its storno
            // order id. No order.observed names the core's own order.
            Assert.Equal(storno, (Guid)peer.Event("order.observed", e => (Guid)e["iikoOrderId"] == id)["stornoOrderId"]);
            Assert.DoesNotContain(peer.Events, e => (string)e["name"] == "order.observed" && (Guid)e["payload"]["iikoOrderId"] == own);
        }

        [Fact]
        public void TheRefundButtonGivesAKioskGuestACodeAndSendsOtherOrdersToTheCashier()
        {
            // Every request is answered with a code, a sum and an expiry.
            using var peer = new GatewayPeer(Settings, (name, p) => JObject.FromObject(new { code = "135790", sum = 38000, expiresAt = DateTime.UtcNow.AddMinutes(30) }));
            var kiosk = peer.Front.CreatePaid("VEY-31", Ids.BorschtPrice, Ids.Borscht);
            // The peer's code is shown grouped as "135 790".
            Assert.Contains("135 790", peer.Press("Возврат киоск", kiosk, "1\n\n"));
            var other = CashierOrder(peer.Front.State, Ids.Borscht, Ids.Caesar);
            peer.Front.State.Pay(other, Ids.Cash);
            // For an order the kiosk did not create, the button shows this text, and a single
            // empty answer line is enough.
            Assert.Contains("не на киоске", peer.Press("Возврат киоск", other, "\n"));
        }

        [Fact]
        public void TheGuestButtonBindsAGuestSpendsBonusesAndThePurchaseIsReported()
        {
            long spent = 0;
            // A spend request records its amount. A state request answers with no guest. Any other
            // request answers with the guest (the phone sent, or the default), with spendable and
            // balance lowered by what was spent.
            using var peer = new GatewayPeer(new { loyaltyOrders = true, loyaltyDiscountTypeId = Ids.Bonus }, (name, p) =>
            {
                if ((string)p["action"] == "spend") spent = (long)p["amount"];
                // An order with no guest yet answers without one.
                if ((string)p["action"] == "state") return JObject.FromObject(new { online = true, ok = true });
                return JObject.FromObject(new
                {
                    online = true, ok = true, spent, spendable = 20000 - spent,
                    guest = new { phone = (string)p["phone"] ?? "+79991234567", method = "phone", name = "Анна", balance = 50000 - spent },
                });
            });
            var id = CashierOrder(peer.Front.State, Ids.Borscht, Ids.Caesar);
            peer.Front.State.OpenOnScreen(id);
            // The dialog answers are a phone line, then "1", "100", an empty line and "0". The
            // entered 100 goes to the peer as amount 10000, while the bonus discount on the order
            // is 100.
            var shown = peer.Press("Гость Galrara", id, "phone: +79991234567\n1\n100\n\n0\n");
            Assert.Contains("Анна", shown);
            Assert.Equal(10000, spent);
            Assert.Equal(100, peer.Front.State.FindOrder(id).AppliedDiscounts.Single(d => d.Discount.DiscountType.Id == Ids.Bonus).DiscountSum);
            peer.Front.State.Pay(id, Ids.Cash);
            // Paying the order publishes loyalty.purchase with the bound guest's phone.
            Assert.Equal("+79991234567", (string)peer.Event("loyalty.purchase", e => (Guid)e["iikoOrderId"] == id)["phone"]);
        }

        [Fact]
        public void PairingShowsTheCodeAsTextWithoutTheWindow()
        {
            // waiter.pair.start gets the pairing details, and every other request gets a waiting
            // status.
            using var peer = new GatewayPeer(Settings, (name, p) => name == "waiter.pair.start"
                ? JObject.FromObject(new { pairingId = "p1", url = "http://127.0.0.1/waiter", code = "246810", expiresAt = DateTime.UtcNow.AddMinutes(5) })
                : JObject.FromObject(new { status = "waiting" }));
            peer.Front.State.LoginByPin(Ids.CashierPin);
            // The code 246810 appears in the printed text as "2468-10".
            Assert.Contains("2468-10", peer.Press("Привязать официанта", null, "\n"));
        }

        [Fact]
        public void ABillWithABonusDiscountNoBonusesPaidForIsLogged()
        {
            // No peer is involved. A bonus discount of 100 is put on the order by hand with
            // nothing confirmed, and the bill is printed. The last 20 lines from plugin.logs then
            // hold the guard's message with the sum as 10000 against 0.
            using var front = new Front();
            front.EnableWaiter();
            var id = CashierOrder(front.State, Ids.Borscht, Ids.Caesar);
            front.State.AddDiscount(id, Ids.Bonus, 100);
            front.State.Bill(id);
            var lines = front.Ok("plugin.logs", new { lines = 20 })["lines"].Values<string>();
            Assert.Contains(lines, l => l.Contains("bill of order") && l.Contains("bonus discount 10000 against 0"));
        }
    }
}
