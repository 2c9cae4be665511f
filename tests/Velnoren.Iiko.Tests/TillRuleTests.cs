/*
 * The rules the till side rests on: the cashier-change check of stock writes, the kiosk payment
 * guard and payment system, the planning of required and compound modifiers, and the cashier
 * PIN's sign-in and personal sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Velnoren.Iiko.Core.Orders;
using Velnoren.Iiko.Core.Till;
using Xunit;

namespace Velnoren.Iiko.Tests
{
    /// <summary>
    /// ChangedByCashier takes the target, whether the till still has an entry, the till's amount,
    /// the till's last operation time and the snapshot time.
    /// </summary>
    public sealed class StockGuardTests
    {
        /// <summary>
        /// A fixed snapshot instant, with Before five minutes earlier.
        /// </summary>
        private static readonly DateTime Snapshot = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Before = Snapshot.AddMinutes(-5);

        /// <summary>
        /// A target writing 9, with the amount and operation time recorded when the stock was read,
        /// in the wire's timestamp form.
        /// </summary>
        private static StockTarget Seen(decimal amount, DateTime at) => new()
        {
            Amount = 9,
            Expected = new StockSeen { Amount = amount, OperationAt = Core.Protocol.Json.Timestamp(at) },
        };

        [Fact]
        public void WithoutASnapshotEntryOnlyALaterOperationCounts()
        {
            // Without a recorded entry, only the till's operation time matters: one second after
            // the snapshot counts, five minutes before does not.
            var target = new StockTarget { Amount = 9 };
            Assert.True(StockGuard.ChangedByCashier(target, true, 3, Snapshot.AddSeconds(1), Snapshot));
            Assert.False(StockGuard.ChangedByCashier(target, true, 3, Before, Snapshot));
        }

        [Fact]
        public void AnEntryGoneFromTheTillCounts() =>
            Assert.True(StockGuard.ChangedByCashier(Seen(3, Before), false, 0, null, Snapshot));

        [Fact]
        public void TheSameAmountAndTimeDoNotCount() =>
            Assert.False(StockGuard.ChangedByCashier(Seen(3, Before), true, 3.0004m, Before, Snapshot));

        [Fact]
        public void AnotherAmountCounts() =>
            Assert.True(StockGuard.ChangedByCashier(Seen(3, Before), true, 3.001m, Before, Snapshot));

        [Fact]
        public void AnotherOperationTimeCounts() =>
            Assert.True(StockGuard.ChangedByCashier(Seen(3, Before), true, 3, Before.AddMilliseconds(1), Snapshot));

        [Fact]
        public void StockApplyLeavesWhatTheCashierChangedAfterTheSnapshot()
        {
            using var front = new Front();
            // Stock is read before anything changes. The cashier then sets borscht to 2 after the
            // snapshot time, so its recorded values no longer match. Only the croissant is
            // written, and borscht is skipped with changed_by_cashier and keeps 2.
            var seen = new IikoTill((l, m, e) => { }).ReadStock();
            var croissant = seen.Single(s => s.ProductId == Ids.Croissant);
            var borscht = seen.Single(s => s.ProductId == Ids.Borscht);
            var snapshotAt = DateTime.UtcNow.ToString("o");
            front.State.SetStock(Ids.Borscht, null, 2);
            var answer = front.Ok("stock.apply", new
            {
                snapshotAt,
                items = new[]
                {
                    new { productId = Ids.Croissant, amount = 8, expected = new { amount = croissant.Amount, operationAt = croissant.OperationAt } },
                    new { productId = Ids.Borscht, amount = 9, expected = new { amount = borscht.Amount, operationAt = borscht.OperationAt } },
                },
            });
            Assert.Equal(Ids.Croissant, (Guid)Assert.Single(answer["written"])["productId"]);
            var skipped = Assert.Single(answer["skipped"]);
            Assert.Equal(Ids.Borscht, (Guid)skipped["productId"]);
            Assert.Equal("changed_by_cashier", (string)skipped["reason"]);
            Assert.Equal(2m, front.State.StopList.Single(s => s.Key.Product.Id == Ids.Borscht).Value.Amount);
        }
    }

    public sealed class KioskPaymentTests
    {
        [Fact]
        public void APaymentIsExpectedWhileItsHandleLives()
        {
            var id = Guid.NewGuid();
            // Disposing a handle clears the expectation. A stale handle disposed again leaves a
            // newer handle for the same id in force.
            var stale = KioskPaymentGuard.ExpectPayment(id);
            Assert.True(KioskPaymentGuard.PaymentExpected(id));
            stale.Dispose();
            Assert.False(KioskPaymentGuard.PaymentExpected(id));
            using (KioskPaymentGuard.ExpectPayment(id))
            {
                stale.Dispose();
                Assert.True(KioskPaymentGuard.PaymentExpected(id));
            }
        }

        [Fact]
        public void AnyPendingReturnAllowsReturns()
        {
            // ReturnExpected is process-wide. This first assertion holds only while no
            // ExpectReturn handle from any order is alive.
            Assert.False(KioskPaymentGuard.ReturnExpected);
            using (KioskPaymentGuard.ExpectReturn(Guid.NewGuid()))
                Assert.True(KioskPaymentGuard.ReturnExpected);
            Assert.False(KioskPaymentGuard.ReturnExpected);
        }

        [Fact]
        public void TheCashierCannotPayByTheKioskType()
        {
            using var front = new Front();
            // The order is made directly on the till. Paying it with the kiosk type throws and
            // leaves it unclosed, while cash closes it.
            var id = front.State.CreateOrder(1);
            front.State.AddItem(id, Ids.Borscht);
            Assert.Throws<PaymentActionFailedException>(() => front.State.Pay(id, Ids.KioskPay));
            Assert.NotEqual(OrderStatus.Closed, front.State.FindOrder(id).Status);
            front.State.Pay(id, Ids.Cash);
            Assert.Equal(OrderStatus.Closed, front.State.FindOrder(id).Status);
        }

        [Fact]
        public void TheCashierCannotReturnAKioskPaymentByHand()
        {
            using var front = new Front();
            // For a kiosk-paid order, a till storno with the kiosk type throws, and no order
            // naming it as storned appears.
            var id = front.CreatePaid("VEY-20", Ids.BorschtPrice, Ids.Borscht);
            Assert.Throws<PaymentActionFailedException>(() => front.State.Storno(id, Ids.KioskPay));
            Assert.DoesNotContain(front.State.CurrentOrders, o => o.StornedOrderId == id);
        }
    }

    public sealed class RequiredModifiersTests
    {
        /// <summary>
        /// Child names its child "A" or "B" by which of these ids it gets.
        /// </summary>
        private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();

        private static ModifierGroupSchema Group(int min, int max, params ModifierChildSchema[] children) =>
            new() { GroupId = Guid.NewGuid(), Name = "G", MinimumAmount = min, MaximumAmount = max, Children = children.ToList() };

        private static ModifierChildSchema Child(Guid id, int defaultAmount = 0, int max = 0) =>
            new() { ProductId = id, Name = id == A ? "A" : "B", DefaultAmount = defaultAmount, MaximumAmount = max };

        [Fact]
        public void GroupsWithoutMinimumOrAtItAreLeft()
        {
            var full = Group(1, 2, Child(A, defaultAmount: 1));
            var chosen = new[] { new OrderModifier { ProductId = B, GroupId = full.GroupId, Amount = 1 } };
            // The minimum-0 group is left alone. The minimum-1 group counts as met by B even
            // though B is not one of its children, because chosen modifiers are matched by group
            // id.
            Assert.True(RequiredModifiers.Plan(new[] { Group(0, 2, Child(A, defaultAmount: 1)), full }, chosen).IsEmpty);
        }

        [Fact]
        public void DefaultChildrenComeFirstEvenPastTheMinimum()
        {
            // With minimum 1 and maximum 3, the default child A is filled at its default 2, past
            // the minimum. B, which has no default, is not touched.
            var plan = RequiredModifiers.Plan(new[] { Group(1, 3, Child(B), Child(A, defaultAmount: 2)) }, Array.Empty<OrderModifier>());
            var fill = Assert.Single(plan.Fills);
            Assert.Equal((A, 2), (fill.ProductId, fill.Amount));
        }

        [Fact]
        public void TheGapGoesToChildrenInOrderWithinTheirMaximum()
        {
            // A is already chosen once and has a maximum of 1, so the missing 1 of the minimum 2
            // goes to B. A child maximum of 0, as on B, does not stop filling.
            var group = Group(2, 3, Child(A, max: 1), Child(B));
            var plan = RequiredModifiers.Plan(new[] { group }, new[] { new OrderModifier { ProductId = A, GroupId = group.GroupId, Amount = 1 } });
            var fill = Assert.Single(plan.Fills);
            Assert.Equal((B, 1), (fill.ProductId, fill.Amount));
            Assert.Empty(plan.Short);
        }

        [Fact]
        public void WhatTheGroupMaximumLeavesShortIsReported()
        {
            // The group maximum of 1 lets only one be added, so the description lists the addition
            // and the group as short, 1 of 2.
            var plan = RequiredModifiers.Plan(new[] { Group(2, 1, Child(A)) }, Array.Empty<OrderModifier>());
            Assert.Equal("added «G»: «A» x1; still short «G» 1/2", plan.Describe());
        }
    }

    public sealed class CompoundModifiersTests
    {
        private static readonly Guid G1 = Guid.NewGuid(), G2 = Guid.NewGuid(), P = Guid.NewGuid();

        /// <summary>
        /// One child P with default 1 and maximum 3, in a group of 0 to 5.
        /// </summary>
        private static ModifierGroupSchema Group(Guid id) => new()
        {
            GroupId = id, MinimumAmount = 0, MaximumAmount = 5,
            Children = { new ModifierChildSchema { ProductId = P, DefaultAmount = 1, MaximumAmount = 3 } },
        };

        [Fact]
        public void AGroupedModifierIsJudgedByItsGroupAndAnUngroupedOneByItsProduct()
        {
            // A modifier in group G1 is common whatever its product. P in group G2 is not common,
            // even though P is on the product list, because the group decides. P with no group is
            // common by that list.
            var schema = CompoundModifiers.Schema(new[] { Group(G1) }, new[] { Group(G2) }, new[] { P }, Array.Empty<TemplatedParam>());
            Assert.True(CompoundModifiers.IsCommon(new OrderModifier { ProductId = Guid.NewGuid(), GroupId = G1 }, schema));
            Assert.False(CompoundModifiers.IsCommon(new OrderModifier { ProductId = P, GroupId = G2 }, schema));
            Assert.True(CompoundModifiers.IsCommon(new OrderModifier { ProductId = P }, schema));
        }

        [Fact]
        public void AGroupInBothListsIsListedOnceAsCommon()
        {
            // G1 appears in both lists but is listed once, followed by G2.
            var schema = CompoundModifiers.Schema(new[] { Group(G1) }, new[] { Group(G1), Group(G2) }, Array.Empty<Guid>(), Array.Empty<TemplatedParam>());
            Assert.Equal(new[] { G1, G2 }, schema.Groups.Select(g => g.GroupId));
        }

        [Fact]
        public void ProductParametersSetGroupBoundsAndChildDefaults()
        {
            // The G1 parameter raises the common minimum to 1 and keeps the maximum at 5. The G2
            // parameter for P sets the split child to 0 and 2. The parameter for an unknown group
            // adds no group. The product-only parameter leaves the grouped children at 1 and 3.
            var schema = CompoundModifiers.Schema(new[] { Group(G1) }, new[] { Group(G2) }, Array.Empty<Guid>(), new[]
            {
                new TemplatedParam { GroupId = G1, MinimumAmount = 1 },
                new TemplatedParam { GroupId = G2, ProductId = P, DefaultAmount = 0, MaximumAmount = 2 },
                new TemplatedParam { GroupId = Guid.NewGuid(), MinimumAmount = 4 },
                new TemplatedParam { ProductId = P, DefaultAmount = 3 },
            });
            var (common, split) = (schema.Groups[0], schema.Groups[1]);
            Assert.Equal((1, 5), (common.MinimumAmount, common.MaximumAmount));
            Assert.Equal((1, 3), (common.Children[0].DefaultAmount, common.Children[0].MaximumAmount));
            Assert.Equal((0, 2), (split.Children[0].DefaultAmount, split.Children[0].MaximumAmount));
            Assert.Equal(2, schema.Groups.Count);
        }
    }

    public sealed class CashierAuthTests
    {
        private readonly List<string> _notices = new(), _sessions = new();
        private string _shift = "A";
        /// <summary>
        /// The fake clock Auth reads. Tests move it forward by hand.
        /// </summary>
        private DateTime _now = new(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A test may set this before calling Auth. Otherwise it records each opened session and
        /// returns the user.
        /// </summary>
        private Func<string, string> _openSession;

        private CashierAuth<string> Auth()
        {
            _openSession ??= user => { _sessions.Add(user); return user; };
            // PIN 1111 gives "cashier", and any other PIN throws. The fallback user is "plugin",
            // and notices are collected in a list.
            return new CashierAuth<string>(pin => pin == "1111" ? "cashier" : throw new InvalidOperationException("wrong pin"),
                () => "plugin", u => _openSession(u), () => _shift, () => _now, (l, m, e) => { }, _notices.Add);
        }

        [Fact]
        public void AWrongPinFallsBackToThePluginUserAndIsToldOncePerRunOfFailures()
        {
            // With no PIN, Get gives the fallback user. A wrong PIN gives the fallback user twice
            // but only one notice. 1111 ends that run of failures, so the next wrong PIN makes a
            // second notice.
            var auth = Auth();
            Assert.Equal("plugin", auth.Get());
            auth.Use(" 7 ");
            Assert.Equal("plugin", auth.Get());
            Assert.Equal("plugin", auth.Get());
            Assert.Single(_notices);
            auth.Use("1111");
            Assert.Equal("cashier", auth.Get());
            auth.Use("7");
            auth.Get();
            Assert.Equal(2, _notices.Count);
        }

        [Fact]
        public void ASessionIsOpenedOncePerIntervalAndShift()
        {
            var auth = Auth();
            // The first Get opens a session, and two minutes later no new one is opened. A shift
            // change opens a second, and a full SessionEvery later a third.
            auth.Use("1111");
            auth.Get();
            _now += TimeSpan.FromMinutes(2);
            auth.Get();
            Assert.Single(_sessions);
            _shift = "B";
            auth.Get();
            _now += CashierAuth<string>.SessionEvery;
            auth.Get();
            Assert.Equal(3, _sessions.Count);
        }

        [Fact]
        public void AFrontWithoutTheSessionApiIsNotAskedAgain()
        {
            var calls = 0;
            // The opener throws MissingMethodException. Get still returns the cashier, and after a
            // full interval the opener is not called again.
            _openSession = u => { calls++; throw new MissingMethodException(); };
            var auth = Auth();
            auth.Use("1111");
            Assert.Equal("cashier", auth.Get());
            _now += CashierAuth<string>.SessionEvery;
            auth.Get();
            Assert.Equal(1, calls);
        }
    }
}
