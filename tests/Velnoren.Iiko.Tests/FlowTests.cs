/*
 * The till flows TillFlowTests leaves out, against its gateway peer: the kitchen board after a
 * status change in the kitchen, a guest order while the cashier works it and the waiter's
 * phone linked after the pairing code.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Kitchen;
using Xunit;

namespace Velnoren.Iiko.Tests
{
    /// <summary>
    /// Each test builds a GatewayPeer from the settings object the core gets and a handler that
    /// answers the core's requests. It then acts on the till through FrontState or Press and uses
    /// Event to find the published event whose payload meets a condition.
    /// </summary>
    public sealed class FlowTests
    {
        [Fact]
        public void AKitchenStatusChangeMovesTheNumberOnTheBoard()
        {
            using var peer = new GatewayPeer(new { }, (name, p) => new JObject());
            var id = TillFlowTests.CashierOrder(peer.Front.State, Ids.Borscht);
            var number = peer.Front.State.FindOrder(id).Number;
            // The number must first show as cooking, so the ready snapshot found below comes after
            // the status change and not before it.
            peer.Event("kitchen.snapshot", k => k["cooking"].Values<int>().Contains(number));
            peer.Front.State.SetKitchenStatus(id, KitchenOrderItemProcessingStatus.Processed);
            var board = peer.Event("kitchen.snapshot", k => k["ready"].Values<int>().Contains(number));
            Assert.DoesNotContain(number, board["cooking"].Values<int>());
        }

        [Fact]
        public void AGuestPhoneOnTheCashiersOrderPublishesTheGuestOrderTillItCloses()
        {
            // The handler answers every request alike: it echoes the phone it was sent and reports
            // a new guest of an online in-app provider with a 5 percent earn rate.
            using var peer = new GatewayPeer(new { guestOrders = true }, (name, p) => JObject.FromObject(new
            {
                online = true, provider = "inapp", phone = (string)p["phone"], guest = new { isNew = true, earnPercent = 5 },
            }));
            var till = peer.Front.State;
            var id = TillFlowTests.CashierOrder(till, Ids.Borscht);
            peer.Press("Гость Galrara", id, "phone: +79991234567\n\n");
            // Matches a guest order event for this order in the given state.
            bool Of(JObject g, string state) => (Guid)g["iikoOrderId"] == id && (string)g["state"] == state;
            Assert.Equal("+79991234567", (string)peer.Event("till.guestOrder", g => Of(g, "open"))["phone"]);
            till.AddItem(id, Ids.Caesar);
            // Adding Caesar must bring a fresh open event with two lines, one per item.
            peer.Event("till.guestOrder", g => Of(g, "open") && g["lines"].Count() == 2);
            till.Pay(id, Ids.Cash);
            // Paying closes the order. The closed event's total is in minor units, 38000 + 42000 =
            // 80000.
            Assert.Equal(Ids.BorschtPrice + Ids.CaesarPrice, (long)peer.Event("till.guestOrder", g => Of(g, "closed"))["total"]);
        }

        [Fact]
        public void ThePairedPhoneIsToldOnTheTillWithoutTheWindow()
        {
            // pair.start answers with an id built from createdBy. Any other request, such as a
            // status check, answers paired only for the id built from the cashier's name, and
            // waiting otherwise.
            using var peer = new GatewayPeer(new { waiterEnabled = true }, (name, p) => name == "waiter.pair.start"
                ? JObject.FromObject(new { pairingId = "p-" + (string)p["createdBy"], url = "http://127.0.0.1/waiter", code = "97531", expiresAt = DateTime.UtcNow.AddMinutes(5) })
                : JObject.FromObject(new { status = (string)p["pairingId"] == "p-Ирина Кассир" ? "paired" : "waiting", deviceLabel = "Pixel" }));
            // Logging in with the cashier PIN makes the cashier the one who starts the pairing.
            // With another user the status stays waiting and the message never comes.
            peer.Front.State.LoginByPin(Ids.CashierPin);
            peer.Press("Привязать официанта", null, "\n");
            // Polled for up to 10 seconds, because the paired status arrives in a later answer.
            Assert.True(SpinWait.SpinUntil(() => peer.Front.State.Messages.Contains("[Veya] Телефон официанта привязан: Pixel"), TimeSpan.FromSeconds(10)));
        }
    }
}
