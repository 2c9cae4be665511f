/*
 * The rules the order jobs rest on: repeats and refusals of the order handlers on the stand-in
 * till, the storno journal, the bonus discount guard, the keyed locks and the loyalty and shift
 * reporters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Velnoren.Iiko.Core.Orders;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Xunit;

namespace Velnoren.Iiko.Tests
{
    /// <summary>
    /// Each test drives a fresh Front through the core's request names and checks both the reply
    /// and what is left on the till.
    /// </summary>
    public sealed class OrderHandlerRuleTests
    {
        [Fact]
        public void RepeatedCreateAnswersTheOrderAlreadyOnTheTill()
        {
            using var front = new Front();
            // The same external number twice returns the same order id and leaves one order on the
            // till, so the external number is what marks a repeat.
            var first = front.Create("VEY-10", Ids.BorschtPrice, Ids.Borscht);
            var again = front.Create("VEY-10", Ids.BorschtPrice, Ids.Borscht);
            Assert.Equal(first, again);
            Assert.Single(front.State.CurrentOrders);
        }

        [Fact]
        public void TotalOtherThanTheGuestSawRefusesAndDeletesTheOrder()
        {
            using var front = new Front();
            // The kiosk's total is 100 below the price. The create fails with sum_mismatch, and
            // any order it made on the till ends Deleted rather than open.
            var error = front.Fail("order.create", Front.Kiosk("VEY-11", Ids.BorschtPrice - 100, Ids.Borscht));
            Assert.Equal("sum_mismatch", error.Code);
            Assert.DoesNotContain(front.State.CurrentOrders, o => o.Status != OrderStatus.Deleted);
        }

        [Fact]
        public void RequiredModifierGroupLeftEmptyIsFilled()
        {
            using var front = new Front();
            // The pizza is ordered with no modifiers. Its item still carries exactly one, the
            // tomato sauce, put in to fill a required group.
            var id = front.Create("VEY-12", Ids.PizzaPrice, Ids.Pizza);
            var pizza = (IOrderProductItem)Assert.Single(front.State.FindOrder(id).Items);
            Assert.Equal(Ids.TomatoSauce, Assert.Single(pizza.AssignedModifiers).Product.Id);
        }

        [Fact]
        public void PayOfAnOrderTheCashierClosedOtherwiseIsRefused()
        {
            using var front = new Front();
            var id = front.Create("VEY-13", Ids.BorschtPrice, Ids.Borscht);
            // The cashier closes the order in cash on the till first. The kiosk's later pay for
            // the same id is refused with closed_otherwise.
            front.State.Pay(id, Ids.Cash);
            var error = front.Fail("order.pay", new { iikoOrderId = id, payments = new[] { Front.KioskPayment(Ids.BorschtPrice) } });
            Assert.Equal("closed_otherwise", error.Code);
        }

        [Fact]
        public void RepeatedPayOfThePaidOrderSucceeds()
        {
            using var front = new Front();
            var id = front.Create("VEY-14", Ids.BorschtPrice, Ids.Borscht);
            var pay = new { iikoOrderId = id, payments = new[] { Front.KioskPayment(Ids.BorschtPrice) } };
            // The first pay closes the order. The repeat still answers closed, and the order keeps
            // a single payment, so the repeat adds none.
            front.Ok("order.pay", pay);
            Assert.True((bool)front.Ok("order.pay", pay)["closed"]);
            Assert.Single(front.State.FindOrder(id).Payments);
        }

        [Fact]
        public void DeleteOfAPaidOrderIsRefused()
        {
            using var front = new Front();
            // CreatePaid leaves a closed kiosk order. The delete fails with already_paid and the
            // status stays Closed.
            var id = front.CreatePaid("VEY-15", Ids.BorschtPrice, Ids.Borscht);
            Assert.Equal("already_paid", front.Fail("order.delete", new { iikoOrderId = id, externalNumber = "VEY-15" }).Code);
            Assert.Equal(OrderStatus.Closed, front.State.FindOrder(id).Status);
        }

        [Fact]
        public void DeleteOfAnOrderNotOnTheTillAnswersDeleted()
        {
            using var front = new Front();
            // Only an external number that no till order has is sent. The delete still answers
            // deleted.
            Assert.True((bool)front.Ok("order.delete", new { externalNumber = "VEY-16" })["deleted"]);
        }
    }

    /// <summary>
    /// The journal keeps its entries under the data directory, so each Journal() call is a new
    /// instance reading the same files, which acts as a restart.
    /// </summary>
    public sealed class StornoJournalTests : IDisposable
    {
        private readonly string _data = Directory.CreateTempSubdirectory("velnoren-stornos-").FullName;
        /// <summary>
        /// One order id and one refund id per test instance, shared by every storno call so they
        /// all meet the same journal entry.
        /// </summary>
        private readonly Guid _order = Guid.NewGuid(), _refund = Guid.NewGuid();

        public void Dispose() => Directory.Delete(_data, true);

        /// <summary>
        /// A logger that drops everything.
        /// </summary>
        private static void Log(LogLevel level, string message, Exception e) { }

        private StornoJournal Journal() => new StornoJournal(_data, Log);

        /// <summary>
        /// A new OrderHandlers is built for each call over the given till and journal. The request
        /// carries only the refund id and the order id.
        /// </summary>
        private HandlerResult Storno(CountingOrders till, StornoJournal journal) =>
            new OrderHandlers(till, Log, journal).Storno(new OrderStornoRequest { RefundId = _refund, IikoOrderId = _order });

        [Fact]
        public void StornoRepeatedAfterARestartIsNotDoneAgain()
        {
            var till = new CountingOrders();
            // The first storno succeeds. The second, through a new journal, answers from the
            // recorded entry: the till's count stays 1, and the reply repeats the storno order id
            // the till gave the first time.
            Assert.Null(Storno(till, Journal()).Error);
            var again = Storno(till, Journal());
            Assert.Equal(1, till.Stornos);
            var payload = JObject.FromObject(again.Payload);
            Assert.True((bool)payload["storned"]);
            Assert.Equal(till.StornoOrderId, (Guid)payload["stornoOrderId"]);
        }

        [Fact]
        public void StornoBegunBeforeARestartReadsInterrupted()
        {
            // Begin with no completion leaves an entry that the next journal reads as interrupted.
            // The handler then fails with storno_interrupted, and the till is never called.
            Journal().Begin(_refund, _order);
            var till = new CountingOrders();
            var result = Storno(till, Journal());
            Assert.Equal("storno_interrupted", result.Error?.Code);
            Assert.Equal(0, till.Stornos);
        }

        [Fact]
        public void FailedStornoLeavesNoEntrySoItIsTriedAgain()
        {
            // With Refuse set, the till throws after counting, and the handler passes on the
            // exception's code, payment_failed. The journal is then left with neither a done nor
            // an interrupted entry. Because of that, the next attempt reaches the till again, and
            // the count becomes 2.
            var till = new CountingOrders { Refuse = true };
            Assert.Equal("payment_failed", Storno(till, Journal()).Error?.Code);
            var seen = Journal().Find(_refund, _order);
            Assert.False(seen.Done || seen.Interrupted);
            till.Refuse = false;
            Assert.Null(Storno(till, Journal()).Error);
            Assert.Equal(2, till.Stornos);
        }

        /// <summary>A till that counts its stornos; everything else is not called by a storno.</summary>
        private sealed class CountingOrders : ITillOrders
        {
            /// <summary>
            /// Counts every storno call, refused ones included.
            /// </summary>
            public int Stornos;
            public bool Refuse;
            /// <summary>
            /// Fixed per instance, so a test can check that a repeat answer gives back the id from
            /// the first storno.
            /// </summary>
            public readonly Guid StornoOrderId = Guid.NewGuid();

            public TillStornoResult Storno(Guid iikoOrderId, string writeoff)
            {
                Stornos++;
                if (Refuse) throw new TillOperationException("payment_failed", "transient", "no", true);
                return new TillStornoResult { Storned = true, StornoOrderId = StornoOrderId };
            }

            /// <summary>
            /// ServeKitchen answers 0, and every other member throws NotSupportedException, so a
            /// storno that reached them would fail the test.
            /// </summary>
            public int ServeKitchen(Guid iikoOrderId) => 0;
            public TillOrder Create(OrderCreateRequest req) => throw new NotSupportedException();
            public TillOrder FindById(Guid iikoOrderId) => throw new NotSupportedException();
            public TillOrder FindByExternalNumber(string externalNumber) => throw new NotSupportedException();
            public string CompositionProblem(Guid iikoOrderId) => throw new NotSupportedException();
            public TillOrder Pay(Guid iikoOrderId, IReadOnlyList<OrderPayment> payments) => throw new NotSupportedException();
            public void Delete(Guid iikoOrderId) => throw new NotSupportedException();
        }
    }

    public sealed class BonusDiscountGuardTests
    {
        [Fact]
        public void ADiscountBeyondTheConfirmedSumIsReported()
        {
            var guard = new BonusDiscountGuard();
            var order = Guid.NewGuid();
            // With 300 confirmed, a check of 300 passes and 301 gets a message naming both sums.
            // An order never confirmed is checked against 0.
            guard.Confirm(order, 300);
            Assert.Null(guard.Check(order, 300));
            Assert.Equal("bonus discount 301 against 300 confirmed", guard.Check(order, 301));
            Assert.Equal("bonus discount 100 against 0 confirmed", guard.Check(Guid.NewGuid(), 100));
        }

        [Fact]
        public void ConfirmingZeroForgetsTheSum()
        {
            var guard = new BonusDiscountGuard();
            var order = Guid.NewGuid();
            guard.Confirm(order, 300);
            // Confirming 0 replaces the 300, so the same check now reports against 0, just as for
            // an unknown order.
            guard.Confirm(order, 0);
            Assert.Equal("bonus discount 300 against 0 confirmed", guard.Check(order, 300));
        }
    }

    public sealed class KeyedLocksTests
    {
        /// <summary>
        /// The bound for waits that must finish. Waits that must block use a short 200 ms instead.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        [Fact]
        public void SameKeyWaitsAndOtherKeysDoNot()
        {
            var locks = new KeyedLocks();
            // While id:1 is held, id:2 is taken and released on another thread. A second taker of
            // id:1 is still blocked after 200 ms and finishes only once the hold is released.
            var held = locks.Acquire("id:1");
            Assert.True(Task.Run(() => locks.Acquire("id:2").Dispose()).Wait(Wait));
            var second = Task.Run(() => locks.Acquire("id:1").Dispose());
            Assert.False(second.Wait(TimeSpan.FromMilliseconds(200)));
            held.Dispose();
            Assert.True(second.Wait(Wait));
        }

        [Fact]
        public void KeysTakenInAnyOrderDoNotDeadlock()
        {
            var locks = new KeyedLocks();
            // The two loops take the same two keys in opposite order, one of them with a null
            // among the keys. The test requires 2000 rounds of each to finish within the bound, so
            // key order must not deadlock and null must be accepted.
            var one = Task.Run(() => { for (var i = 0; i < 2000; i++) locks.Acquire("ext:A", "id:B").Dispose(); });
            var two = Task.Run(() => { for (var i = 0; i < 2000; i++) locks.Acquire("id:B", null, "ext:A").Dispose(); });
            Assert.True(Task.WaitAll(new[] { one, two }, Wait));
        }

        [Fact]
        public void ReleasingTwiceReleasesOnce()
        {
            var locks = new KeyedLocks();
            // The same key is taken twice on one thread without blocking. Disposing the inner
            // handle twice still leaves the outer hold in place, which the blocked attempt from
            // another thread shows. The outer hold is released at the end.
            var outer = locks.Acquire("k");
            var inner = locks.Acquire("k");
            inner.Dispose();
            inner.Dispose();
            Assert.False(Task.Run(() => locks.Acquire("k").Dispose()).Wait(TimeSpan.FromMilliseconds(200)));
            outer.Dispose();
        }
    }

    public sealed class ReporterTests
    {
        [Fact]
        public void APartialKioskStornoIsReportedAsPartWhateverItsOwnChangeSays()
        {
            var sent = new List<JObject>();
            // The first argument is null. The sender keeps each payload as JSON, and the logger
            // drops everything.
            var reporter = new LoyaltyReporter(null, (name, payload, delivered) => sent.Add(JObject.FromObject(payload)), (l, m, e) => { });
            var id = Guid.NewGuid();
            // The closed kiosk order of 100000 sends nothing itself, so the single message is the
            // storno's. It carries the returned 30000 even though the change says "added".
            reporter.OnEvent(new LoyaltyOrderEvent { IikoOrderId = id, Amount = 100000, Closed = true, Kiosk = true });
            reporter.OnEvent(new LoyaltyOrderEvent { IikoOrderId = id, Reverted = true, Change = "added", StornoId = Guid.NewGuid(), Returned = 30000 });
            Assert.Equal(30000, (long)sent.Single()["returned"]);
        }

        [Fact]
        public void AResendWhoseShiftReadFailedIsSentOnTheNextTick()
        {
            var sent = 0;
            var fail = false;
            // The shift read throws while fail is set, and the sender only counts calls.
            using var reporter = new ShiftReporter(() => fail ? throw new InvalidOperationException() : true,
                (name, payload, key) => sent++, (l, m, e) => { }, TimeSpan.FromHours(1));
            // The count of 2 comes from this first Tick and the Tick after the failure. The
            // failing Tick throws to the caller and sends nothing, but the pending resend survives
            // it.
            reporter.Tick();
            reporter.Resend();
            fail = true;
            Assert.Throws<InvalidOperationException>(() => reporter.Tick());
            fail = false;
            reporter.Tick();
            Assert.Equal(2, sent);
        }
    }
}
