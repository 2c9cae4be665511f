/*
 * One test a job: each gateway request the core answers, sent to a running core over the stand-in
 * till, checked on the answer and on what the till holds afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

namespace Velnoren.Iiko.Tests
{
    /// <summary>
    /// Each test builds its own Front, so it gets a fresh till from till.json, a fresh runtime and
    /// its own data directory, all disposed at the end. Requests go straight to the runtime's
    /// handler without a socket. Ok and Fail assert success or failure before the test reads the
    /// payload or the error. Money in requests and answers is in minor units: Ids.BorschtPrice
    /// 38000 is 380.00 on the till. Some tests also read the static PluginContext, which the
    /// current Front's FrontState sets.
    /// </summary>
    public sealed class JobTests
    {
        [Fact]
        public void OrderCreateThenPayClosesTheKioskOrder()
        {
            using var front = new Front();
            // 38000 + 42000 = 80000, the expected total the kiosk sends and the total the answer
            // must echo.
            const long total = Ids.BorschtPrice + Ids.CaesarPrice;
            var created = front.Ok("order.create", Front.Kiosk("VEY-1", total, Ids.Borscht, Ids.Caesar));
            Assert.Equal(total, (long)created["total"]);
            // No prepayments were sent, so the order stays open.
            Assert.False((bool)created["closed"]);
            var id = (Guid)created["iikoOrderId"];
            var order = front.State.FindOrder(id);
            Assert.Equal("VEY-1", order.ExternalNumber);
            Assert.Equal(2, order.Items.Count);

            // One kiosk payment of the full total closes the order.
            var paid = front.Ok("order.pay", new { iikoOrderId = id, payments = new[] { Front.KioskPayment(total) } });
            Assert.True((bool)paid["closed"]);
            Assert.Equal(OrderStatus.Closed, front.State.FindOrder(id).Status);
        }

        [Fact]
        public void OrderCreateOfAProductTheTillLacksLeavesNoOrder()
        {
            using var front = new Front();
            // The first line is a known product and the second is not. The empty order list shows
            // that nothing of the first line is left behind either.
            var error = front.Fail("order.create", Front.Kiosk("VEY-2", 100, Ids.Borscht, Guid.NewGuid()));
            Assert.Equal("product_not_found", error.Code);
            Assert.Empty(front.State.CurrentOrders);
        }

        [Fact]
        public void OrderDeleteRemovesTheOpenOrder()
        {
            using var front = new Front();
            var id = front.Create("VEY-3", Ids.BorschtPrice, Ids.Borscht);
            var answer = front.Ok("order.delete", new { iikoOrderId = id, externalNumber = "VEY-3", reason = "guest left" });
            Assert.True((bool)answer["deleted"]);
            // The order may stay listed with Deleted status; only a still-live entry with this id
            // fails the test.
            Assert.DoesNotContain(front.State.CurrentOrders, o => o.Id == id && o.Status != OrderStatus.Deleted);
        }

        [Fact]
        public void OrderStornoReversesThePaidOrder()
        {
            using var front = new Front();
            // The order is paid in full when created, with one prepayment equal to its total.
            var id = front.CreatePaid("VEY-4", Ids.BorschtPrice, Ids.Borscht);
            var answer = front.Ok("order.storno", new { refundId = Guid.NewGuid(), iikoOrderId = id, writeoff = "none" });
            Assert.True((bool)answer["storned"]);
            // The storned original is read from the till's past orders, and a new current order
            // points back to it through StornedOrderId.
            Assert.True(PluginContext.Operations.GetPastOrder(id).Storned);
            Assert.Contains(front.State.CurrentOrders, o => o.StornedOrderId == id);
        }

        [Fact]
        public void StockApplyWritesTargetsAndReportsTheUnknownOnes()
        {
            using var front = new Front();
            var unknown = Guid.NewGuid();
            // One known and one unknown product: the request still succeeds, and the answer sorts
            // the items into written and skipped.
            var answer = front.Ok("stock.apply", new
            {
                snapshotAt = DateTime.UtcNow.ToString("o"),
                items = new object[] { new { productId = Ids.Mors, amount = 7 }, new { productId = unknown, amount = 1 } },
            });
            var written = Assert.Single(answer["written"]);
            Assert.Equal(Ids.Mors, (Guid)written["productId"]);
            Assert.Equal(7m, (decimal)written["amount"]);
            var skipped = Assert.Single(answer["skipped"]);
            Assert.Equal(unknown, (Guid)skipped["productId"]);
            Assert.Equal("unknown_product", (string)skipped["reason"]);
            // The written amount lands in the till's stop list as what is left of Mors.
            Assert.Equal(7m, front.State.StopList.Single(s => s.Key.Product.Id == Ids.Mors).Value.Amount);
        }

        [Fact]
        public void TheCashierPinSignsKioskOrdersIn()
        {
            using var front = new Front();
            front.Ok("settings.update", new { settings = new { cashierPin = Ids.CashierPin } });
            // The warm-up signs the cashier in and opens the personal session before the first order.
            var ops = PluginContext.Operations;
            // The user object for the PIN lets the test poll, for up to 5 seconds, for the session
            // to open.
            var cashier = ops.GetUser(ops.AuthenticateByPin(Ids.CashierPin));
            Assert.True(SpinWait.SpinUntil(() => cashier.IsSessionOpen, 5000));
            var id = front.Create("VEY-9", Ids.BorschtPrice, Ids.Borscht);
            // The kiosk order is then made under that cashier.
            Assert.Equal("Ирина Кассир", front.State.FindOrder(id).Waiter.Name);
        }

        [Fact]
        public void SettingsUpdateSwitchesTheWaiterOn()
        {
            using var front = new Front();
            front.Ok("settings.update", new { settings = new { waiterEnabled = true } });
            Assert.True(front.Runtime.Settings.WaiterEnabled);
            // Turning the waiter on adds its button to the till's plug-ins menu.
            Assert.Contains(front.State.Buttons, b => b.Place == ButtonPlace.PluginsMenu && b.Caption == "Привязать официанта");
        }

        [Fact]
        public void WaiterAuthSignsInWithTheTillUsersRights()
        {
            using var front = new Front();
            front.EnableWaiter();
            var answer = front.Ok("waiter.auth", new { pin = Ids.AdminPin });
            Assert.False(string.IsNullOrEmpty((string)answer["sessionKey"]));
            Assert.Equal("Олег Администратор", (string)answer["user"]["name"]);
            Assert.True((bool)answer["rights"]["discount"]);
        }

        [Fact]
        public void WaiterOrdersListsTheCashiersOpenOrders()
        {
            using var front = new Front();
            var key = front.SignIn();
            // The order is made on the till directly rather than through a request, and the waiter
            // list still shows it. Single also proves that no other order is listed.
            var id = front.State.CreateOrder(1);
            front.State.AddItem(id, Ids.Borscht);
            var orders = front.Ok("waiter.orders", new { sessionKey = key })["orders"];
            var order = Assert.Single(orders);
            Assert.Equal(id, (Guid)order["iikoOrderId"]);
            Assert.Equal(Ids.BorschtPrice, (long)order["resultSum"]);
        }

        [Fact]
        public void WaiterApplyPutsTheBonusDiscountOnTheOrder()
        {
            using var front = new Front();
            var key = front.SignIn();
            var id = front.State.CreateOrder(1);
            front.State.AddItem(id, Ids.Borscht);
            // The first apply sets a 5000 discount with another phone. The second, with the same
            // sum, must leave 50.00 in all, not 100.00, and must keep the later phone.
            front.Ok("waiter.apply", new { sessionKey = key, iikoOrderId = id, discountTypeId = Ids.Bonus, discountSum = 5000, guestPhone = "+79997654321" });
            var answer = front.Ok("waiter.apply", new { sessionKey = key, iikoOrderId = id, discountTypeId = Ids.Bonus, discountSum = 5000, guestPhone = "+79991234567" });
            Assert.Equal(5000L, (long)answer["discountSum"]);
            // Math.Abs lets the check pass whatever sign the till gives the discount sum; 5000
            // minor units are 50.00.
            Assert.Equal(50m, front.State.FindOrder(id).AppliedDiscounts.Where(d => d.Discount.DiscountType.Id == Ids.Bonus).Sum(d => Math.Abs(d.DiscountSum)));
            Assert.Equal("+79991234567", (string)Assert.Single(front.Ok("waiter.orders", new { sessionKey = key })["orders"])["guestPhone"]);
        }

        [Fact]
        public void WaiterLogoutEndsTheSession()
        {
            using var front = new Front();
            var key = front.SignIn();
            Assert.True((bool)front.Ok("waiter.logout", new { sessionKey = key })["ok"]);
            // After logout the same key is refused with pin_required.
            Assert.Equal("pin_required", front.Fail("waiter.orders", new { sessionKey = key }).Code);
        }

        [Fact]
        public void UiNotifyShowsTheMessageOnTheTill()
        {
            using var front = new Front();
            front.Ok("ui.notify", new { level = "info", text = "Курьер у входа" });
            // The till shows the text with a "[Veya] " prefix.
            Assert.Contains("[Veya] Курьер у входа", front.State.Messages);
        }

        [Fact]
        public void PluginUpdateAnswersTheHostsRefusal()
        {
            using var front = new Front();
            // TestHost refuses every update with "core <version> not found" and records the
            // version. The request still succeeds and carries the refusal.
            var answer = front.Ok("plugin.update", new { version = "9.9.9" });
            Assert.False((bool)answer["accepted"]);
            Assert.Equal("core 9.9.9 not found", (string)answer["reason"]);
            Assert.Equal(new[] { "9.9.9" }, front.Host.Updates);
        }

        [Fact]
        public void PluginLogsMergesTheCoreLogWithTheLoaderLog()
        {
            using var front = new Front();
            const string loaderLine = "2000-01-01T00:00:00.000Z Information loader 1.0.0 starts";
            // This loader log in the host's data directory has a timestamp earlier than anything
            // the running core logs, and the merged list must start with it.
            File.WriteAllText(Path.Combine(front.Host.DataDirectory, "loader.log"), loaderLine + "\n");
            var lines = front.Ok("plugin.logs", new { }) ["lines"].Select(l => (string)l).ToList();
            Assert.Equal(loaderLine, lines[0]);
            // A line from the core's own log must be in the same list.
            Assert.Contains(lines, l => l.Contains("payment system «Veya киоск» registered"));
        }

        [Fact]
        public void PluginRestartAsksTheHost()
        {
            using var front = new Front();
            front.Ok("plugin.restart", new { reason = "operator" });
            // TestHost records each restart reason it is asked for.
            Assert.Equal(new[] { "operator" }, front.Host.Restarts);
        }

        [Fact]
        public void AnUnknownRequestIsUnsupported()
        {
            using var front = new Front();
            var error = front.Fail("order.teleport", new { });
            // A name that no handler knows gives unsupported as both the code and the kind.
            Assert.Equal("unsupported", error.Code);
            Assert.Equal("unsupported", error.Kind);
        }
    }
}
