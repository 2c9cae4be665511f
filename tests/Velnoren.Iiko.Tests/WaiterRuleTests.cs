/*
 * The rules the waiter jobs rest on: the refusals of the waiter service on the stand-in till, the
 * session store and the translation of till failures into what the phone is told.
 */
using System;
using System.Linq;
using Resto.Front.Api.Exceptions;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Core.Waiter;
using Xunit;

namespace Velnoren.Iiko.Tests
{
    public sealed class WaiterServiceRuleTests
    {
        [Fact]
        public void NothingIsAnsweredWhileTheWaiterIsOff()
        {
            using var front = new Front();
            // Even the admin PIN is refused with "disabled" because EnableWaiter is never called,
            // so the check that the waiter is on comes before any PIN check.
            Assert.Equal("disabled", front.Fail("waiter.auth", new { pin = Ids.AdminPin }).Code);
        }

        [Fact]
        public void AWrongPinOpensNoSession()
        {
            using var front = new Front();
            front.EnableWaiter();
            Assert.Equal("pin_invalid", front.Fail("waiter.auth", new { pin = "4321" }).Code);
            // A wrong four-digit PIN and a two-character one give the same code, so a short PIN is
            // not told apart from a wrong one.
            Assert.Equal("pin_invalid", front.Fail("waiter.auth", new { pin = "12" }).Code);
        }

        [Fact]
        public void TurningTheWaiterOffDropsTheSessions()
        {
            using var front = new Front();
            var key = front.SignIn();
            // Sending an empty settings object leaves the waiter off, as the next assertion shows:
            // the button with that caption is gone.
            front.Ok("settings.update", new { settings = new { } });
            Assert.DoesNotContain(front.State.Buttons, b => b.Caption == "Привязать официанта");
            // Turning the waiter back on does not revive the old session: the earlier key now gets
            // "pin_required".
            front.EnableWaiter();
            Assert.Equal("pin_required", front.Fail("waiter.orders", new { sessionKey = key }).Code);
        }

        [Fact]
        public void OnlyThePointsDiscountTypeIsApplied()
        {
            using var front = new Front();
            var key = front.SignIn();
            var id = front.State.CreateOrder(1);
            front.State.AddItem(id, Ids.Borscht);
            // Ids.Offer differs from Ids.Bonus, the type the other tests apply. The refusal must
            // leave the order with no applied discounts, so the type is checked before any
            // discount is applied.
            var error = front.Fail("waiter.apply", new { sessionKey = key, iikoOrderId = id, discountTypeId = Ids.Offer, discountSum = 100 });
            Assert.Equal("discount_type_invalid", error.Code);
            Assert.Empty(front.State.FindOrder(id).AppliedDiscounts);
        }

        [Fact]
        public void AWaiterWithoutTheDiscountRightIsRefused()
        {
            using var front = new Front();
            // The cashier PIN opens a session, yet applying the accepted Bonus type is refused for
            // lack of the discount right.
            var key = front.SignIn(Ids.CashierPin);
            var id = front.State.CreateOrder(1);
            front.State.AddItem(id, Ids.Borscht);
            var error = front.Fail("waiter.apply", new { sessionKey = key, iikoOrderId = id, discountTypeId = Ids.Bonus, discountSum = 100 });
            Assert.Equal("no_rights_discount", error.Code);
        }

        [Fact]
        public void DiscountsOnAPrintedBillNeedAReprint()
        {
            using var front = new Front();
            var key = front.SignIn();
            var id = front.State.CreateOrder(1);
            front.State.AddItem(id, Ids.Borscht);
            front.State.Bill(id);
            // After Bill, the plain request is refused with "bill_printed". The same request with
            // bill set to "reprint" succeeds and reports the sum and billReprinted.
            var apply = new { sessionKey = key, iikoOrderId = id, discountTypeId = Ids.Bonus, discountSum = 1000 };
            Assert.Equal("bill_printed", front.Fail("waiter.apply", apply).Code);
            // Only the bill field is added and the other four values come from the refused
            // request, so that field alone decides the outcome.
            var answer = front.Ok("waiter.apply", new { apply.sessionKey, apply.iikoOrderId, apply.discountTypeId, apply.discountSum, bill = "reprint" });
            Assert.Equal(1000L, (long)answer["discountSum"]);
            Assert.True((bool)answer["billReprinted"]);
        }

        [Fact]
        public void ABadRequestNeverReachesTheTill()
        {
            using var front = new Front();
            var key = front.SignIn();
            var error = front.Fail("waiter.apply", new { sessionKey = key, iikoOrderId = "nope", discountSum = 0 });
            // discountTypeId is also missing, yet the message names only iikoOrderId, so the order
            // id is reported first.
            Assert.Equal(("bad_request", "нет или неверное поле iikoOrderId"), (error.Code, error.Message));
        }
    }

    public sealed class WaiterSessionsTests
    {
        /// <summary>
        /// A fixed UTC start that each test moves forward by hand. Store's closure reads this
        /// field, so the store sees every change.
        /// </summary>
        private DateTime _now = new(2025, 3, 1, 8, 0, 0, DateTimeKind.Utc);

        private WaiterSessions Store() => new(() => _now);

        private static WaiterLogin Login() => new() { Name = "W" };

        [Fact]
        public void ASessionEndsAtItsExpiry()
        {
            var sessions = Store();
            var session = sessions.Open(Login());
            // One second short of Ttl, Find still returns the same session object. At exactly Ttl
            // it returns null and Count reads 0, so a session is already gone at the Ttl mark.
            _now += WaiterSessions.Ttl - TimeSpan.FromSeconds(1);
            Assert.Same(session, sessions.Find(session.Key));
            _now += TimeSpan.FromSeconds(1);
            Assert.Null(sessions.Find(session.Key));
            Assert.Equal(0, sessions.Count);
        }

        [Fact]
        public void PastTheCapTheSessionClosestToExpiryGoes()
        {
            var sessions = Store();
            var first = sessions.Open(Login());
            // Sessions open one second apart, so first expires soonest. The extra Open at the same
            // instant makes one more than MaxSessions; Count stays at the cap and first is the one
            // dropped.
            for (var i = 1; i < WaiterSessions.MaxSessions; i++) { _now += TimeSpan.FromSeconds(1); sessions.Open(Login()); }
            var last = sessions.Open(Login());
            Assert.Equal(WaiterSessions.MaxSessions, sessions.Count);
            Assert.Null(sessions.Find(first.Key));
            Assert.NotNull(sessions.Find(last.Key));
        }

        [Fact]
        public void ClosingAnUnknownKeyClosesNothing()
        {
            var sessions = Store();
            sessions.Open(Login());
            // Neither an unknown key nor null closes anything, and the one open session stays.
            Assert.False(sessions.Close("unknown"));
            Assert.False(sessions.Close(null));
            Assert.Equal(1, sessions.Count);
        }
    }

    public sealed class WaiterErrorsTests
    {
        [Fact]
        public void TheFirstKnownFailureInTheChainNamesTheReason()
        {
            // The known failure sits one level inside the outer exception, so Classify walks the
            // inner chain. The padded terminal name comes back trimmed.
            var failure = WaiterErrors.Classify(new InvalidOperationException("outer", new EntityAlreadyInUseException("busy", "  Бар 1 ")));
            Assert.Equal(WaiterFailureReason.InUse, failure.Reason);
            Assert.Equal("Бар 1", failure.Terminal);
            var other = new InvalidOperationException("x", new Exception("y"));
            // When nothing in the chain is known, Classify returns the very exception it was
            // given.
            Assert.Same(other, WaiterErrors.Classify(other).Error);
        }

        [Fact]
        public void OnlyAnOutermostAuthenticationFailureIsABadPin()
        {
            Assert.True(WaiterErrors.IsBadPin(new AuthenticationException("no")));
            // The same AuthenticationException wrapped in another exception is not a bad PIN, so
            // IsBadPin looks only at the exception passed in.
            Assert.False(WaiterErrors.IsBadPin(new InvalidOperationException("x", new AuthenticationException("no"))));
        }

        [Fact]
        public void OrderInUseNamesTheTerminalOnlyWhenKnown()
        {
            var known = WaiterErrors.OrderInUse("Бар 1");
            // With a terminal name, the message holds it in «» quotes and Details is set. With
            // null, Details is null.
            Assert.Contains("«Бар 1»", known.Message);
            Assert.NotNull(known.Details);
            Assert.Null(WaiterErrors.OrderInUse(null).Details);
        }

        [Fact]
        public void OtherTillFailuresAreToldAsTheTillLayerClassifiesThem()
        {
            var error = WaiterErrors.FromTill(new CafeSessionException("closed"));
            // CafeSessionException comes back as till_setup, needs_human and not retryable, the
            // code, kind and flag FromTill reports for it.
            Assert.Equal(("till_setup", "needs_human", false), (error.Code, error.Kind, error.Retryable));
        }
    }
}
