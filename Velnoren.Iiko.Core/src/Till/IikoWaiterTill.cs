/*
 * Connects the waiter phone to the till's operation service. It signs waiters in by PIN, checks
 * two permissions, and turns open orders into plain data: tables, discounts, guest lines and
 * per-line discount shares. Changes are made either directly through an edit session or through
 * the order currently open on the till's screen. Reading goes through Read, which logs and skips
 * any part it cannot read. Changing goes through Fill, which queues discount and phone edits that
 * Submit or the OnScreen callback then commits with the waiter's credentials, passed around as
 * object and cast back to ICredentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Velnoren.Iiko.Core.Orders;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Waiter;
using Velnoren.Iiko.Hosting;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Keeps no per-waiter state: each call fetches the operation service from PluginContext, and
    /// callers hand back the credentials that SignIn or PluginCredentials returned.
    /// </summary>
    internal sealed class IikoWaiterTill : IWaiterTill
    {
        /// <summary>
        /// Right codes given to CheckPermission at sign-in; the first fills CanDiscount and the
        /// second CanCancelBill.
        /// </summary>
        private const string DiscountRight = "F_ID";
        private const string CancelBillRight = "F_CCB";

        // The screen of a table is about to be switched to another one, so the
        // grab must wait that long before giving up.
        private static readonly TimeSpan StartedEditWait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Used only for BonusTypeProblem, Capabilities and the discount checks behind them.
        /// </summary>
        private readonly IikoTill _till;
        private readonly Action<LogLevel, string, Exception> _log;

        public IikoWaiterTill(IikoTill till, Action<LogLevel, string, Exception> log)
        {
            _till = till;
            _log = log;
        }

        /// <summary>
        /// Returns null only for a PIN that WaiterErrors.IsBadPin recognises; any other
        /// authentication failure propagates to the caller. The user and both permissions are then
        /// read with the same credentials.
        /// </summary>
        public WaiterLogin SignIn(string pin)
        {
            var ops = PluginContext.Operations;
            ICredentials credentials;
            try
            {
                credentials = ops.AuthenticateByPin(pin);
            }
            catch (Exception ex) when (WaiterErrors.IsBadPin(ex))
            {
                return null;
            }

            var user = ops.GetUser(credentials);

            return new WaiterLogin
            {
                Credentials = credentials,
                UserId = user.Id,
                Name = user.Name ?? "",
                ShiftOpen = user.IsSessionOpen,
                CanDiscount = Permission(ops, user, DiscountRight),
                CanCancelBill = Permission(ops, user, CancelBillRight),
            };
        }

        // A till build with different right codes must not break the sign-in.
        private bool Permission(IOperationService ops, IUser user, string code)
        {
            try
            {
                // Returns false only when the till rejects the code with ArgumentException; any
                // other exception still fails SignIn.
                return ops.CheckPermission(user, code, null);
            }
            catch (ArgumentException ex)
            {
                _log(LogLevel.Warning, "permission " + code + " unknown to iikoFront", ex);
                return false;
            }
        }

        /// <summary>
        /// Three outcomes: the user's session flag, false when GetUser returns null, and null when
        /// the error is classified as an invalid session, which keeps expired credentials apart
        /// from a closed shift.
        /// </summary>
        public bool? ShiftOpen(object credentials)
        {
            try
            {
                return PluginContext.Operations.GetUser((ICredentials)credentials)?.IsSessionOpen ?? false;
            }
            catch (Exception ex) when (WaiterErrors.Classify(ex).Reason == WaiterFailureReason.SessionInvalid)
            {
                return null;
            }
        }

        public IReadOnlyList<WaiterOrderData> OpenOrders()
        {
            var result = new List<WaiterOrderData>();
            foreach (var order in PluginContext.Operations.GetOrders(false, true))
            {
                // Orders whose external number IikoTill.IsVeya recognises are left out, and
                // only New and Bill orders pass, so closed and deleted orders never reach the
                // list.
                if (order == null || IikoTill.IsVeya(order.ExternalNumber)) continue;
                if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill) continue;
                result.Add(Read(order));
            }
            return result;
        }

        /// <summary>
        /// Unlike OpenOrders this applies no status or external-number filter, so a closed order is
        /// still returned.
        /// </summary>
        public WaiterOrderData FindOrder(Guid orderId)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            return order == null ? null : Read(order);
        }

        /// <summary>
        /// Guests takes the larger of seated guests and the estimate, e.g. 2 seated with an
        /// estimate of 4 gives 4. Applied discounts with no readable type id are skipped, and each
        /// sum is made positive with Math.Abs.
        /// </summary>
        private WaiterOrderData Read(IOrder order)
        {
            var data = new WaiterOrderData
            {
                Id = order.Id,
                Number = order.Number,
                Status = StatusOf(order.Status),
                OpenedAt = Json.Timestamp(order.OpenTime),
                Waiter = order.Waiter == null ? null : new WaiterUser { Id = order.Waiter.Id, Name = order.Waiter.Name ?? "" },
                Guests = Math.Max(order.Guests?.Count ?? 0, order.EstimatedGuestsCount),
                FullSum = Money.FromTill(order.FullSum),
                ResultSum = Money.FromTill(order.ResultSum),
                GuestPhone = IikoTill.GuestPhone(order),
            };

            foreach (var table in order.Tables ?? Array.Empty<ITable>())
            {
                if (table == null) continue;
                data.Tables.Add(new WaiterTable
                {
                    Number = table.Number,
                    Name = string.IsNullOrWhiteSpace(table.Name) ? null : table.Name,
                    Section = table.RestaurantSection?.Name,
                });
            }

            foreach (var discount in order.AppliedDiscounts ?? Array.Empty<IAppliedDiscountItem>())
            {
                var type = discount?.Discount?.DiscountType?.Id;
                if (type == null) continue;
                data.Discounts.Add(new WaiterDiscount { TypeId = type.Value, Sum = Money.FromTill(Math.Abs(discount.DiscountSum)) });
            }

            try
            {
                // Size is appended after a space, so a line named "Latte" with size "L" reads
                // "Latte L". If reading fails, Items keeps whatever WaiterOrderData was created
                // with.
                data.Items = IikoTill.GuestLines(order)
                    .Select(l => new WaiterItem
                    {
                        Name = l.Size == null ? l.Name : l.Name + " " + l.Size,
                        Amount = l.Amount,
                        Sum = l.Sum,
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, $"waiter: items of order {order.Number} unreadable", ex);
            }

            // Per-line discounts — each type's figure is summed over the lines
            // it was spread across. An order whose lines cannot be read is still
            // an order the waiter works with.
            try
            {
                data.Lines = DiscountLines(order);
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, $"waiter: lines of order {order.Number} unreadable", ex);
            }

            return data;
        }

        /// <summary>
        /// NoInlining keeps this method a separate JIT unit, so a failure to compile it surfaces at
        /// its call inside Read's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<WaiterLineData> DiscountLines(IOrder order)
        {
            // Maps order item id to discount type id to the summed absolute share. Example: type A
            // spreads 30 over item X and 20 over Y, and type B puts 10 on X, giving X→{A:30, B:10}
            // and Y→{A:20}. Two applied discounts of one type add up on the same entry.
            var byItem = new Dictionary<Guid, Dictionary<Guid, decimal>>();
            foreach (var discount in order.AppliedDiscounts ?? Array.Empty<IAppliedDiscountItem>())
            {
                var type = discount?.Discount?.DiscountType?.Id;
                var shares = discount?.DiscountSumByOrderItemId;
                if (type == null || shares == null) continue;
                foreach (var share in shares)
                {
                    if (!byItem.TryGetValue(share.Key, out var byType))
                        byItem[share.Key] = byType = new Dictionary<Guid, decimal>();
                    byType[type.Value] = (byType.TryGetValue(type.Value, out var s) ? s : 0) + Math.Abs(share.Value);
                }
            }

            var lines = new List<WaiterLineData>();
            foreach (var root in order.Items ?? Array.Empty<IOrderRootItem>())
            {
                if (root is IOrderProductItem product)
                {
                    // Deleted lines, lines without a product and lines with zero or negative
                    // amount are dropped.
                    if (product.Deleted || product.Product == null || product.Amount <= 0) continue;
                    lines.Add(new WaiterLineData
                    {
                        ProductId = product.Product.Id,
                        SizeId = product.Size?.Id,
                        Amount = product.Amount,
                        Sum = Money.FromTill(product.ResultSum + Modifiers(product.AssignedModifiers)),
                        Discounts = DiscountsOf(byItem, new List<Guid> { product.Id }.Concat(ModifierIds(product.AssignedModifiers))),
                    });
                    continue;
                }

                if (!(root is IOrderCompoundItem compound)) continue;
                var first = compound.PrimaryComponent;
                // A compound line is dropped when deleted, when its primary component has no
                // product, or when its amount is not positive.
                if (compound.Deleted || first?.Product == null || compound.Amount <= 0) continue;

                var second = compound.SecondaryComponent;
                // Example: primary 300 with a 20 modifier, a common modifier of 10 and a secondary
                // 250 give 580 before Money.FromTill.
                var sum = first.ResultSum + Modifiers(first.Modifiers) + Modifiers(compound.CommonModifiers)
                        + (second == null ? 0 : second.ResultSum + Modifiers(second.Modifiers));
                // When shares are keyed to the compound itself only its id is looked up; otherwise
                // the primary and any secondary component ids are used, never both kinds.
                var ids = new List<Guid>
                {
                    byItem.ContainsKey(compound.Id) ? compound.Id : first.Id
                };
                if (!byItem.ContainsKey(compound.Id) && second != null) ids.Add(second.Id);
                ids.AddRange(ModifierIds(first.Modifiers));
                ids.AddRange(ModifierIds(compound.CommonModifiers));
                if (second != null) ids.AddRange(ModifierIds(second.Modifiers));

                lines.Add(new WaiterLineData
                {
                    ProductId = first.Product.Id,
                    SizeId = compound.Size?.Id,
                    Amount = compound.Amount,
                    Sum = Money.FromTill(sum),
                    Discounts = DiscountsOf(byItem, ids),
                });
            }
            return lines;
        }

        /// <summary>
        /// A null list gives 0; null and deleted modifiers add nothing.
        /// </summary>
        private static decimal Modifiers(IReadOnlyList<IOrderModifierItem> modifiers)
        {
            decimal sum = 0;
            foreach (var m in modifiers ?? Array.Empty<IOrderModifierItem>())
                if (m != null && !m.Deleted) sum += m.ResultSum;
            return sum;
        }

        private static IEnumerable<Guid> ModifierIds(IReadOnlyList<IOrderModifierItem> modifiers)
        {
            return (modifiers ?? Array.Empty<IOrderModifierItem>()).Where(m => m != null && !m.Deleted).Select(m => m.Id);
        }

        /// <summary>
        /// Adds up each type's shares over all given ids, then converts each total once through
        /// Money.FromTill. Example: X→{A:30} and M→{A:5} give {A: FromTill(35)}. Ids with no shares
        /// are skipped, so the result may be empty.
        /// </summary>
        private static Dictionary<Guid, long> DiscountsOf(Dictionary<Guid, Dictionary<Guid, decimal>> byItem, IEnumerable<Guid> ids)
        {
            var sums = new Dictionary<Guid, decimal>();
            foreach (var id in ids)
            {
                if (!byItem.TryGetValue(id, out var byType)) continue;
                foreach (var share in byType)
                    sums[share.Key] = (sums.TryGetValue(share.Key, out var s) ? s : 0) + share.Value;
            }
            return sums.ToDictionary(t => t.Key, t => Money.FromTill(t.Value));
        }

        private static WaiterOrderStatus StatusOf(OrderStatus status)
        {
            switch (status)
            {
                case OrderStatus.New: return WaiterOrderStatus.Open;
                case OrderStatus.Bill: return WaiterOrderStatus.Bill;
                case OrderStatus.Closed: return WaiterOrderStatus.Closed;
                // Any status other than New, Bill or Closed reports as Deleted.
                default: return WaiterOrderStatus.Deleted;
            }
        }

        public string DiscountTypeProblem(Guid typeId)
        {
            // Only the problem text is returned; the type that BonusTypeProblem outputs is thrown
            // away.
            return _till.BonusTypeProblem(PluginContext.Operations, typeId, out _);
        }

        /// <summary>
        /// Acts on the order directly, whether or not it is open on a screen; the order is looked
        /// up by id and cancelled with the waiter's credentials.
        /// </summary>
        public void CancelBill(Guid orderId, object credentials)
        {
            var ops = PluginContext.Operations;
            var order = ops.GetOrderById(orderId);
            CancelBillNow(order, (ICredentials)credentials);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CancelBillNow(IOrder order, ICredentials credentials)
        {
            PluginContext.Operations.CancelBill(order, credentials);
        }

        public void PrintBill(Guid orderId, object credentials)
        {
            var ops = PluginContext.Operations;
            var order = ops.GetOrderById(orderId);
            PrintBillNow(order, (ICredentials)credentials);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PrintBillNow(IOrder order, ICredentials credentials)
        {
            PluginContext.Operations.PrintBillCheque(order, credentials, PrinterSelectionMode.Default);
        }

        /// <summary>
        /// Fill only queues changes in the session, so a throw from Fill (unsupported phone
        /// storage, a bad discount type) means SubmitChanges is never called and nothing is saved.
        /// </summary>
        public void Submit(Guid orderId, WaiterEdit edit, object credentials)
        {
            var ops = PluginContext.Operations;
            var order = ops.GetOrderById(orderId);
            var session = ops.CreateEditSession();

            Fill(session, ops, order, edit);

            ops.SubmitChanges(session, (ICredentials)credentials);
        }

        /// <summary>
        /// Same as Submit, but uses the operation service passed to the current-order callback and
        /// then posts a notice on the till's screen.
        /// </summary>
        public OnScreenEdit SubmitOnScreen(Guid orderId, WaiterEdit edit, object credentials, TimeSpan timeout)
        {
            return OnScreen(orderId, timeout, (order, os) =>
            {
                var session = os.CreateEditSession();
                Fill(session, os, order, edit);
                os.SubmitChanges(session, (ICredentials)credentials);
                Notify(os, "Официант поменял заказ с телефона");
            });
        }

        public OnScreenEdit BillOnScreen(Guid orderId, bool cancel, object credentials, TimeSpan timeout)
        {
            return OnScreen(orderId, timeout, (order, os) =>
            {
                // cancel chooses between taking the pre-bill off and printing it.
                if (cancel) CancelBillVia(os, order, (ICredentials)credentials);
                else PrintBillVia(os, order, (ICredentials)credentials);
                Notify(os, cancel ? "Официант снял пречек с телефона" : "Официант напечатал пречек с телефона");
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CancelBillVia(IOperationService os, IOrder order, ICredentials credentials)
        {
            os.CancelBill(order, credentials);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PrintBillVia(IOperationService os, IOrder order, ICredentials credentials)
        {
            os.PrintBillCheque(order, credentials, PrinterSelectionMode.Default);
        }

        private static void Notify(IOperationService os, string text)
        {
            try
            {
                // A failure is swallowed, so it cannot stop OnScreen from setting the result to
                // Done.
                os.AddNotificationMessage(text, "Galrara", TimeSpan.FromSeconds(10));
            }
            catch (Exception)
            {
                // a notice is not the thing the edit is about
            }
        }

        /// <summary>
        /// state is 0 while nothing has happened, 1 once the callback has claimed its single run,
        /// and 2 once the timeout has won. The result stays NotOnScreen if the open order is
        /// another one or if the callback is never called.
        /// </summary>
        internal OnScreenEdit OnScreen(Guid orderId, TimeSpan timeout, Action<IOrder, IOperationService> act)
        {
            // The callback may run once, by either this thread or the till's.
            int state = 0;
            var result = OnScreenEdit.NotOnScreen;
            // LongRunning gives the till call its own thread rather than a pool thread.
            var task = Task.Factory.StartNew(() => EditCurrentOrder(args =>
                {
                    // The claim is taken before the order check, so a callback for another table
                    // also uses up the single run.
                    if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return;
                    var (order, os, _) = args;
                    // not this table's screen, if there is such a screen at all
                    if (order == null || order.Id != orderId) return;
                    act(order, os);
                    result = OnScreenEdit.Done;
                }), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            try
            {
                // The task has finished here, so result is the value the callback left.
                if (task.Wait(timeout)) return result;

                // Moves 0 to 2 only if no callback has claimed; a late callback then sees 2 and
                // returns without acting.
                if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                {
                    // the callback never ran and now never will
                    return OnScreenEdit.TimedOut;
                }

                // The callback has already started on this order: give it a
                // little longer to finish.
                if (task.Wait(StartedEditWait)) return result;

                // After timeout plus StartedEditWait this reports TimedOut, though the running
                // edit may still complete afterwards.
                _log(LogLevel.Warning, $"waiter: edit of order {orderId} on this till's screen is still running", null);
                return OnScreenEdit.TimedOut;
            }
            catch (AggregateException aex) when (aex.InnerException != null)
            {
                // Rethrows the callback's own exception with its original stack instead of the
                // AggregateException; the throw after it only closes the path, as Throw never
                // returns.
                ExceptionDispatchInfo.Capture(aex.InnerException).Throw();
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void EditCurrentOrder(Action<(IOrder order, IOperationService operations, IViewManager view)> callback)
        {
            PluginContext.Operations.TryEditCurrentOrder(callback);
        }

        public bool IsThisTerminal(string terminalName)
        {
            // A blank name never matches, and neither does any name when the host terminal or its
            // name is null.
            if (string.IsNullOrWhiteSpace(terminalName)) return false;

            var mine = PluginContext.Operations.GetHostTerminal()?.Name;
            return string.Equals(terminalName.Trim(), mine?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public object PluginCredentials()
        {
            // The plugin's own credentials, returned as object in the same way as SignIn's.
            return PluginContext.Operations.GetDefaultCredentials();
        }

        private void Fill(IEditSession session, IOperationService ops, IOrder order, WaiterEdit edit)
        {
            // The offer is applied before the discount, each only when its type id is given.
            if (edit.OfferTypeId != null) SetDiscount(session, ops, order, edit.OfferTypeId.Value, edit.OfferSum);
            if (edit.DiscountTypeId != null) SetDiscount(session, ops, order, edit.DiscountTypeId.Value, edit.DiscountSum);

            if (edit.ChangePhone)
            {
                // Throws before anything is submitted; discounts already queued in the session are
                // discarded with it.
                if (!_till.Capabilities().Contains("AddOrderExternalData"))
                    throw new NotSupportedException("эта версия iikoFront не хранит телефон гостя в заказе");
                SetPhone(session, order, IikoTill.GuestPhone(order) != null, edit.Phone);
            }
        }

        // Takes off whatever was there before the adding, so one type never
        // appears on the order twice.
        private void SetDiscount(IEditSession session, IOperationService ops, IOrder order, Guid typeId, long sum)
        {
            foreach (var discount in order.Discounts ?? Array.Empty<IDiscountItem>())
            {
                if (discount?.DiscountType?.Id == typeId)
                    session.DeleteDiscount(discount, order);
            }

            // A sum of zero or less only removes the type, e.g. 0 clears that discount from the
            // order. The type is checked only when something is added.
            if (sum <= 0) return;

            var problem = _till.BonusTypeProblem(ops, typeId, out var type);
            if (problem != null) throw new InvalidOperationException(problem);

            IikoTill.AddFlexibleSum(session, Money.ToTill(sum), type, order);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetPhone(IEditSession session, IOrder order, bool had, string phone)
        {
            // An existing phone is deleted first; a null phone leaves the order with none.
            if (had)
                session.DeleteOrderExternalData(IikoTill.GuestPhoneKey, order);
            if (phone != null)
                session.AddOrderExternalData(IikoTill.GuestPhoneKey, new ExternalDataItem(phone, false), order);
        }
    }
}
