/*
 * Handles kiosk orders through the iiko Front API: finding them, creating them, paying, deleting
 * and reversing them (storno), marking their kitchen items as served and checking what they
 * contain. Each lookup searches the current orders first and falls back to the past-order history.
 * Create builds the whole order in one edit session on a kiosk table, submits it, and then pays it
 * through PayOrder when there are prepayments. Every public method except CompositionProblem runs
 * inside Wrap, which turns API exceptions into TillOperationException. API calls that an older
 * iikoFront may lack are gated by _capabilities or placed in small NoInlining methods whose
 * failures are caught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Velnoren.Iiko.Hosting;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Money = Velnoren.Iiko.Core.Orders.Money;
using OrderCreateRequest = Velnoren.Iiko.Core.Orders.OrderCreateRequest;
using OrderLine = Velnoren.Iiko.Core.Orders.OrderLine;
using OrderModifier = Velnoren.Iiko.Core.Orders.OrderModifier;
using OrderPayment = Velnoren.Iiko.Core.Orders.OrderPayment;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Заказы iiko через плагин: заказ создаётся обычной сессией изменений на столе
    /// отдельной точки продаж, оплата — IPaymentOperationService.PayOrder.</summary>
    internal sealed class IikoOrders : ITillOrders
    {
        /// <summary>
        /// Sink for warnings and information messages; the exception argument is null when there is
        /// nothing to attach.
        /// </summary>
        private readonly Action<LogLevel, string, Exception> _log;
        /// <summary>
        /// Names of optional API calls this till supports; Create, Delete, Storno and ServeKitchen
        /// check it before using those calls.
        /// </summary>
        private readonly IReadOnlyCollection<string> _capabilities;
        /// <summary>
        /// Source of the cashier credentials; Credentials() asks it again for each operation.
        /// </summary>
        private readonly CashierAuth<ICredentials> _cashier;
        /// <summary>
        /// Stays 0 until the paper-cheque constructor is found missing, then stays 1 for the life
        /// of the instance. It is read with Volatile and set with Interlocked, so concurrent
        /// payments skip the constructor and only one of them logs.
        /// </summary>
        private int _chequeCtorMissing;
        /// <summary>
        /// Matched through TableKey, so differences in case, spacing or punctuation in the till's
        /// table name still match.
        /// </summary>
        private const string KioskTableName = "YORD КСО";

        public IikoOrders(Action<LogLevel, string, Exception> log,
                          IReadOnlyCollection<string> capabilities, CashierAuth<ICredentials> cashier)
        {
            _log = log;
            _capabilities = capabilities;
            _cashier = cashier;
        }

        /// <summary>
        /// Resolved on every use from the static plugin context; no reference to the service is
        /// cached.
        /// </summary>
        private static IOperationService Ops => PluginContext.Operations;

        public TillOrder FindByExternalNumber(string externalNumber)
        {
            // Takes the first current order whose external number matches exactly; if none
            // matches, it searches the past orders and returns null when neither search finds one.
            return Wrap(() =>
            {
                var order = Ops.GetOrders(true, true)
                    .FirstOrDefault(o => o.ExternalNumber == externalNumber);
                if (order != null) return Map(order);
                return FindPastByExternalNumber(externalNumber);
            });
        }

        /// <summary>Заказ уже закрытой смены ищется в истории ДНЯ iiko: плагин оплачивает и
        /// сторнирует заказы заранее — к закрытию смены их уже нет в текущих заказах.</summary>
        private TillOrder FindPastByExternalNumber(string externalNumber)
        {
            // If the past-order call fails for any reason, including an API member missing in this
            // iikoFront, the failure is logged and reported as not found, so the search covers
            // only the current shift.
            try
            {
                var past = PastOrderByExternalNumber(externalNumber);
                return past == null ? null : MapPast(past);
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, $"past orders unavailable, {externalNumber} looked up in the current shift only", ex);
                return null;
            }
        }

        /// <summary>
        /// Kept out of line so that a missing API member fails when this method is compiled, inside
        /// the caller's try, rather than when the caller is. The search window starts one day
        /// before now and has no end bound, and only the first match is used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PastOrder PastOrderByExternalNumber(string externalNumber)
            => Ops.GetPastOrdersByExternalNumber(externalNumber,
                    DateTime.Now.AddDays(-1), null, false)
                .FirstOrDefault();

        public TillOrder FindById(Guid iikoOrderId)
        {
            // Unlike the external-number search, a failure of GetPastOrder here is not swallowed;
            // it reaches Wrap and is classified.
            return Wrap(() =>
            {
                var order = Ops.TryGetOrderById(iikoOrderId);
                if (order != null) return Map(order);
                var past = Ops.GetPastOrder(iikoOrderId);
                return past == null ? null : MapPast(past);
            });
        }

        /// <summary>Creates the order with its lines, discounts and prepayments in one edit
        /// session, then pays it if there are prepayments. Products with a template go as
        /// compound items, missing required modifiers are filled in.</summary>
        public TillOrder Create(OrderCreateRequest req)
        {
            return Wrap(() =>
            {
                // The capability check runs before any session is opened, so an unsupported
                // discount leaves nothing on the till.
                if (req.Discounts.Count > 0 &&
                    !_capabilities.Contains("AddFlexibleSumDiscount"))
                    throw new TillOperationException("discount_unsupported", "unsupported",
                        "Эта версия iikoFront не принимает скидки из плагина", false, null);
                // Credentials are taken before the session exists, so a failure to get them aborts
                // the call before any edit is made.
                var credentials = Credentials();
                var session = Ops.CreateEditSession();
                ITable table;
                // Without a table id the kiosk table is searched by name; a null result passes no
                // table to CreateOrder, and the till's default table is used.
                if (!req.TableId.HasValue)
                {
                    // стол «YORD КСО» вместо стола по умолчанию
                    table = KioskTableByName(req.ExternalNumber);
                }
                else
                {
                    // The requested id is looked up among GetTables(false); if this yields null,
                    // the order is created without a table, just as in the kiosk fallback.
                    table = TillTables.Find(Ops.GetTables(false), t => t.Id, req.TableId.Value);
                }

                // The stub is a handle that is valid only inside this session; every later edit
                // refers to it, and the real order exists only after SubmitChanges.
                var stub =
                    session.CreateOrder(table == null ? null : new[] { table }, true, false, null);
                // The external number is set in the same session, which is what
                // FindByExternalNumber later matches on.
                session.ChangeOrderExternalNumber(req.ExternalNumber, stub);
                if (req.OrderTypeId.HasValue)
                {
                    // An unknown order type throws before SubmitChanges, so the session is never
                    // submitted and no order appears on the till.
                    var type = Ops.TryGetOrderTypeById(req.OrderTypeId.Value)
                        ?? throw new TillOperationException("order_type_not_found", "needs_human",
                            "Типа заказа из настроек точки нет на кассе", false, null);
                    session.SetOrderType(type, stub);
                }

                if (!string.IsNullOrEmpty(req.Comment))
                    session.ChangeOrderComment(req.Comment, stub);
                // A single guest is added, and every line of the request is attached to it.
                var guest = session.AddOrderGuest(null, stub);
                foreach (var line in req.Lines)
                {
                    // An unknown product id throws product_not_found, which aborts the whole
                    // order, not just this line.
                    var product = Product(line.ProductId);
                    var size = line.SizeId.HasValue ? Ops.GetProductSizeById(line.SizeId.Value) : null;
                    // A product with a template is added as a compound item with a primary
                    // component; any other product is added as a plain item with its modifiers
                    // attached directly.
                    if (HasTemplate(product))
                        AddCompoundLine(session, stub, guest, product, size, line, req.ExternalNumber);
                    else
                    {
                        // The request's LineId becomes the id of the till item.
                        var item = session.AddOrderProductItem(
                            line.LineId, line.Amount, product, stub, guest, size);
                        foreach (var m in line.Modifiers)
                        {
                            var group = m.GroupId.HasValue ? Ops.GetProductGroupById(m.GroupId.Value) : null;
                            session.AddOrderModifierItem(m.Amount, Product(m.ProductId), group, stub,
                                item, null, null);
                        }
                        // Fills are planned against line.Modifiers, so they add only what the
                        // request left short of each required group.
                        FillRequiredModifiers(session, stub, item, product, line, req.ExternalNumber);
                    }
                }

                foreach (var discount in req.Discounts)
                {
                    // The discount types are fetched again for each discount; an id the till does
                    // not know stops the order before it is submitted.
                    var type = Ops.GetDiscountTypes().FirstOrDefault(d => d.Id == discount.DiscountTypeId)
                        ?? throw new TillOperationException("discount_type_not_found", "needs_human",
                            "Типа скидки нет на кассе", false, null);
                    AddFlexibleSumDiscount(session, Money.ToTill(discount.Sum), type, stub);
                }
                // Each prepayment becomes an external payment item whose id is the request's
                // PaymentId. Processed decides how the item is flagged, or throws when the payment
                // type cannot be used.
                foreach (var payment in req.Prepayments)
                {
                    var type = PaymentType(payment);
                    session.AddExternalPaymentItem(payment.PaymentId, Money.ToTill(payment.Sum),
                        Processed(type), null, null, type, stub, null, null);
                }

                // All edits are applied in one submit, and Get(stub) maps the session handle to
                // the created order.
                var created = Ops.SubmitChanges(session, credentials).Get(stub);
                // The order is paid only when there are prepayments, and it is re-read by id so
                // that PayOrder sees the submitted payment items. Without prepayments the order
                // stays open.
                if (req.Prepayments.Count > 0)
                    PayOrder(Ops.GetOrderById(created.Id), req.Prepayments, credentials);
                // The order is read again after payment, so the returned status and payment ids
                // reflect the payment.
                return Map(Ops.GetOrderById(created.Id));
            });
        }

        /// <summary>
        /// Out of line so that reading Template, which an older API may lack, fails inside Wrap
        /// rather than when Create is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HasTemplate(IProduct product) => product.Template != null;

        /// <summary>A line of a product with a template: the amount and the size lie on the
        /// compound item, modifiers — on the compound item (common ones) or on its primary
        /// component.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddCompoundLine(IEditSession session, IOrderStub order, IOrderGuestItemStub guest,
                                     IProduct product, IProductSize size, OrderLine line, string externalNumber)
        {
            // The size is passed only when the template has a scale; otherwise the compound item
            // is created with no size even if the line names one.
            var template = product.Template;
            var item = session.AddOrderCompoundItem(line.LineId, product, order, guest,
                template.Scale != null ? size : null);
            // The primary component uses the same product as the compound item; modifiers that are
            // not common attach to this component.
            var component = session.AddPrimaryComponent(product, order, item);
            // Places a modifier on the compound item when it is common, or on the primary
            // component otherwise; the group is null when the modifier names none.
            void Add(int amount, Guid productId, Guid? groupId, bool common)
            {
                var group = groupId.HasValue ? Ops.GetProductGroupById(groupId.Value) : null;
                if (common)
                    session.AddOrderModifierItem(amount, Product(productId), group, order, item, null, null);
                else
                    session.AddOrderModifierItem(amount, Product(productId), group, order, component, null, null);
            }
            // AddOrderCompoundItem takes no amount, so any other quantity is set afterwards; for
            // example, an amount of 2 leads to a call to ChangeOrderCookingItemAmount with 2,
            // while 1 needs no call.
            if (line.Amount != 1m)
                session.ChangeOrderCookingItemAmount(line.Amount, item, order);

            // Without the template schema all modifiers go to the primary component.
            CompoundSchema schema = null;
            // A failure to read the template schema is logged, not thrown; the order is still
            // created, with all modifiers on the component and no fills.
            try { schema = TemplateSchema(template, product); }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, $"order {externalNumber}: template «{template.Name}» of «{product.Name}» unavailable, modifiers go to the component", ex);
            }
            // Without a schema no modifier counts as common.
            foreach (var m in line.Modifiers)
                Add(m.Amount, m.ProductId, m.GroupId, schema != null && CompoundModifiers.IsCommon(m, schema));

            if (schema == null) return;
            // Fills are planned over the schema's groups; a fill goes on the compound item when
            // its group is in CommonGroups, and on the component otherwise.
            var compoundPlan = RequiredModifiers.Plan(schema.Groups, line.Modifiers);
            if (compoundPlan.IsEmpty) return;
            foreach (var fill in compoundPlan.Fills)
                Add(fill.Amount, fill.ProductId, fill.GroupId, schema.CommonGroups.Contains(fill.GroupId));
            _log(LogLevel.Warning, $"order {externalNumber}: «{product.Name}» short of required modifiers by template «{template.Name}», {compoundPlan.Describe()}", null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static CompoundSchema TemplateSchema(ICompoundItemTemplate template, IProduct product)
        {
            // Per-product limits from the templated modifier parameters; a null list becomes empty
            // and null entries are skipped. The group and product ids stay null where the
            // parameter lacks them.
            var productParams = (Ops.TryGetTemplatedModifiersParamsByProduct(product)
                    ?? Array.Empty<ITemplatedModifierParams>())
                .Where(p => p != null)
                .Select(p => new TemplatedParam
                {
                    GroupId = p.ProductGroup?.Id,
                    ProductId = p.Product?.Id,
                    DefaultAmount = p.DefaultAmount,
                    MinimumAmount = p.MinimumAmount,
                    MaximumAmount = p.MaximumAmount,
                })
                .ToList();
            // Combines the common and splittable group schemas, the product ids of the common
            // simple modifiers and the per-product limits into one schema; entries without a
            // product are dropped.
            return CompoundModifiers.Schema(
                GroupSchemas(Ops.GetCommonGroupModifiers(template, null)),
                GroupSchemas(Ops.GetSplittableGroupModifiers(template, null)),
                Ops.GetCommonSimpleModifiers(template, null)
                    .Where(s => s?.Product != null).Select(s => s.Product.Id),
                productParams);
        }

        /// <summary>
        /// Out of line so that an AddFlexibleSumDiscount missing from the editor API fails inside
        /// Wrap; Create calls it only after the capability check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddFlexibleSumDiscount(IEditSession session, decimal sum,
                                                   IDiscountType type, IOrderStub order)
        {
            session.AddFlexibleSumDiscount(sum, type, order);
        }

        /// <summary>The kiosk table: an active one with a section, other than the terminals'
        /// default table. If there is none, the default table is used.</summary>
        private ITable KioskTableByName(string externalNumber)
        {
            // Any exception in the search is logged and treated like no table found, so order
            // creation goes on with the default table.
            try
            {
                var table = FindKioskTable();
                if (table == null)
                    _log(LogLevel.Warning, $"order {externalNumber}: table «{KioskTableName}» not found, default table used", null);
                return table;
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, $"order {externalNumber}: table lookup failed, default table used", ex);
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ITable FindKioskTable()
        {
            // The host terminal group's default table is excluded even when its name matches; a
            // null default table excludes nothing.
            var defaultTable = Ops.GetHostTerminalsGroup().DefaultTable?.Id;
            // The key keeps only upper-cased letters and digits; for example, "Kiosk-1" and "KIOSK
            // 1" both give "KIOSK1". The first matching table wins when several match.
            var want = TableKey(KioskTableName);
            return Ops.GetTables(true).FirstOrDefault(t =>
                TableKey(t.Name) == want
                && t.Id != defaultTable
                && t.IsActive
                && t.RestaurantSection != null);
        }

        /// <summary>Table names are compared by their upper-cased letters and digits only.</summary>
        private static string TableKey(string name)
            => new string((name ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

        public string CompositionProblem(Guid iikoOrderId)
        {
            // This method is not run through Wrap; any error is logged and null is returned, so
            // null means either no problem or no check.
            try
            {
                return OrderComposition.FirstProblem(Positions(Ops.GetOrderById(iikoOrderId)));
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, $"order {iikoOrderId}: composition not checked", ex);
                return null;
            }
        }

        /// <summary>What the order actually holds: product items and compound dishes with
        /// their modifiers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<PositionComposition> Positions(IOrder order)
        {
            var result = new List<PositionComposition>();
            // Plain items come first, then compound dishes. Deleted items are skipped, and a
            // missing product name becomes "".
            foreach (var i in order.Items.OfType<IOrderProductItem>())
            {
                if (i.Deleted) continue;
                var position = new PositionComposition { Name = i.Product?.Name ?? "" };
                AddComposition(position, i.AvailableGroupModifiers, i.AvailableSimpleModifiers, i.AssignedModifiers);
                result.Add(position);
            }
            foreach (var i in order.Items.OfType<IOrderCompoundItem>())
            {
                // A compound item without a primary component is skipped; the dish is named after
                // its primary component's product.
                if (i.Deleted || i.PrimaryComponent == null) continue;
                var dish = new PositionComposition { Name = i.PrimaryComponent.Product?.Name ?? "" };
                // The common and component modifiers of a dish are added to one position, so its
                // groups and simple modifiers appear together.
                AddComposition(dish, i.AvailableCommonGroupModifiers, i.AvailableCommonSimpleModifiers, i.CommonModifiers);
                AddComposition(dish, i.AvailableComponentGroupModifiers, i.AvailableComponentSimpleModifiers,
                    i.PrimaryComponent.Modifiers);
                result.Add(dish);
            }
            return result;
        }

        /// <summary>Adds the modifier groups and the required simple modifiers of a position
        /// with their minimum and chosen amounts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddComposition(PositionComposition position,
                                           IEnumerable<IFixedGroupModifier> groups,
                                           IEnumerable<IFixedSimpleModifier> simple,
                                           IEnumerable<IOrderModifierItem> modifiers)
        {
            // Only modifiers that are not deleted count toward the chosen amounts; a null sequence
            // counts as empty.
            var picked = (modifiers ?? Enumerable.Empty<IOrderModifierItem>())
                .Where(m => m != null && !m.Deleted).ToList();
            foreach (var group in groups ?? Enumerable.Empty<IFixedGroupModifier>())
            {
                if (group?.ProductGroup == null) continue;
                var inGroup = picked.Where(m => m.ProductGroup != null
                                                && m.ProductGroup.Id == group.ProductGroup.Id).ToList();
                // Chosen is the sum of the amounts picked in the group; for example, two picked
                // modifiers of amount 1 in a group with minimum 1 give Chosen 2. Only children
                // with a positive minimum are listed.
                position.Groups.Add(new GroupComposition
                {
                    Name = group.ProductGroup.Name ?? "",
                    Minimum = group.MinimumAmount,
                    Chosen = inGroup.Sum(m => m.Amount),
                    Children = (group.Items ?? Enumerable.Empty<IFixedChildModifier>())
                        .Where(c => c?.Product != null && c.MinimumAmount > 0)
                        .Select(c => new ChildComposition
                        {
                            Name = c.Product.Name ?? "",
                            Minimum = c.MinimumAmount,
                            Chosen = inGroup.Where(m => m.Product?.Id == c.Product.Id).Sum(m => m.Amount),
                        })
                        .ToList(),
                });
            }
            // Only simple modifiers with a positive minimum are listed, and only picked modifiers
            // without a group count toward their chosen amount.
            foreach (var s in simple ?? Enumerable.Empty<IFixedSimpleModifier>())
            {
                if (s?.Product == null || s.MinimumAmount <= 0) continue;
                position.Simple.Add(new ChildComposition
                {
                    Name = s.Product.Name ?? "",
                    Minimum = s.MinimumAmount,
                    Chosen = picked.Where(m => m.ProductGroup == null && m.Product?.Id == s.Product.Id)
                        .Sum(m => m.Amount),
                });
            }
        }

        /// <summary>Fills the required modifier groups of a product item that the line leaves
        /// short, by the product's group modifiers.</summary>
        private void FillRequiredModifiers(IEditSession session, IOrderStub order, IOrderProductItemStub item,
                                           IProduct product, OrderLine line, string externalNumber)
        {
            RequiredModifiersPlan plan;
            // Any failure to build the product's group schema is logged and the check is skipped;
            // the order is still created, without fills.
            try { plan = RequiredModifiers.Plan(ModifierGroups(product), line.Modifiers); }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, $"order {externalNumber}: modifier schema of «{product.Name}» unavailable, required groups not checked", ex);
                return;
            }
            if (plan.IsEmpty) return;
            // Each fill adds a modifier item with its group resolved by id; the request's own
            // modifiers are already on the item.
            foreach (var fill in plan.Fills)
                session.AddOrderModifierItem(fill.Amount, Product(fill.ProductId),
                    Ops.GetProductGroupById(fill.GroupId), order, item, null, null);
            _log(LogLevel.Warning, $"order {externalNumber}: «{product.Name}» short of required modifiers by till schema, {plan.Describe()}",
                null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<ModifierGroupSchema> ModifierGroups(IProduct product)
            => GroupSchemas(Ops.GetGroupModifiers(product, null));

        /// <summary>
        /// Groups without a product group are dropped, as are children whose product is null or
        /// inactive, so fills can only pick active products.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<ModifierGroupSchema> GroupSchemas(IEnumerable<IGroupModifier> groups)
        {
            return (groups ?? Array.Empty<IGroupModifier>())
                .Where(g => g?.ProductGroup != null)
                .Select(g => new ModifierGroupSchema
                {
                    GroupId = g.ProductGroup.Id,
                    Name = g.ProductGroup.Name ?? "",
                    MinimumAmount = g.MinimumAmount,
                    MaximumAmount = g.MaximumAmount,
                    Children = (g.Items ?? Array.Empty<IChildModifier>())
                        .Where(c => c?.Product != null && c.Product.IsActive)
                        .Select(c => new ModifierChildSchema
                        {
                            ProductId = c.Product.Id,
                            Name = c.Product.Name ?? "",
                            DefaultAmount = c.DefaultAmount,
                            MaximumAmount = c.MaximumAmount,
                        })
                        .ToList(),
                })
                .ToList();
        }

        public TillOrder Pay(Guid iikoOrderId, IReadOnlyList<OrderPayment> payments)
        {
            // Paying again is repeatable: only payments whose PaymentId is not yet on the order
            // are added, so a retry after a partial failure adds no duplicate items.
            return Wrap(() =>
            {
                var credentials = Credentials();
                var order = Ops.GetOrderById(iikoOrderId);
                var present = new HashSet<Guid>(order.Payments.Select(p => p.Id));
                var missing = payments.Where(p => !present.Contains(p.PaymentId)).ToList();
                if (missing.Count > 0)
                {
                    var session = Ops.CreateEditSession();
                    foreach (var payment in missing)
                    {
                        var type = PaymentType(payment);
                        session.AddExternalPaymentItem(payment.PaymentId, Money.ToTill(payment.Sum),
                            Processed(type), null, null, type, order, null, null);
                    }
                    // The result of the submit is not used; the order is re-read so that PayOrder
                    // receives it with the new payment items.
                    Ops.SubmitChanges(session, credentials);
                    order = Ops.GetOrderById(iikoOrderId);
                }
                // All requested payments are passed, including those already present, so each of
                // them gets a payment guard during PayOrder.
                PayOrder(order, payments, credentials);
                return Map(Ops.GetOrderById(iikoOrderId));
            });
        }

        public void Delete(Guid iikoOrderId)
        {
            // Wrap needs a result type, so the delete returns a placeholder 0.
            Wrap<int>(() =>
            {
                var credentials = Credentials();
                var order = Ops.GetOrderById(iikoOrderId);
                // An order without payments is deleted and hidden from the OLAP reports
                if (order.Payments.Count == 0 && _capabilities.Contains("DeleteOrderAndHideItemsFromOlap"))
                    DeleteOrderAndHideItemsFromOlap(order, credentials);
                else
                    Ops.DeleteOrder(order, credentials);
                return 0;
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DeleteOrderAndHideItemsFromOlap(IOrder order, ICredentials credentials)
            => Ops.DeleteOrderAndHideItemsFromOlap(order, credentials);

        public TillStornoResult Storno(Guid iikoOrderId, string writeoff)
        {
            return Wrap(() =>
            {
                // The past order is looked up before the capability check, so a missing or deleted
                // order reports that error even on a till without storno.
                var past = PastOrderForStorno(iikoOrderId);
                // An order already reversed (storned) reports success without calling the till, so
                // a repeated request does no harm.
                if (past.Storned)
                    return new TillStornoResult { Storned = true };
                if (!_capabilities.Contains("StornoPastOrder"))
                    throw new TillOperationException("storno_unsupported", "unsupported",
                        "Эта версия iikoFront не умеет сторно из плагина", false, null);
                StornoPastOrder(past, writeoff, Credentials(), _log);
                return new TillStornoResult { Storned = true };
            });
        }

        public int ServeKitchen(Guid iikoOrderId)
        {
            // Returns 0 without touching the kitchen unless both kitchen capabilities are present.
            return Wrap(() => _capabilities.Contains("GetKitchenOrders")
                && _capabilities.Contains("ChangeKitchenOrderItemsProcessingStatus")
                    ? ServeKitchenOrders(iikoOrderId) : 0);
        }

        /// <summary>
        /// The value is found by name at run time, so no compiled reference to the member is
        /// needed; Enum.Parse throws if the name is absent.
        /// </summary>
        private static KitchenOrderProcessingStatus KitchenServed()
            => (KitchenOrderProcessingStatus)Enum.Parse(
                typeof(KitchenOrderProcessingStatus), "Served");

        /// <summary>Marks every unserved item of the order's kitchen orders, and the kitchen
        /// orders themselves, as served. Returns the number of items changed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ServeKitchenOrders(Guid iikoOrderId)
        {
            var served = 0;
            // Kitchen orders are matched to the order by BaseOrderId; null entries are skipped.
            var orders = Ops.GetKitchenOrders(false)
                .Where(k => k != null && k.BaseOrderId == iikoOrderId).ToList();
            foreach (var kitchenOrder in orders)
            {
                // StornedKitchen.Mark is called with the order id for each kitchen order found,
                // before any status change.
                StornedKitchen.Mark(iikoOrderId);
                // Only cooking items not yet served are changed; a null item list counts as empty.
                var cooking = (kitchenOrder.Items ?? Array.Empty<IKitchenOrderCookingItem>())
                    .Where(i => i != null && i.ProcessingStatus != KitchenOrderItemProcessingStatus.Served)
                    .ToList();
                // Separate modifiers are collected from the unserved cooking items only, and
                // served ones are left out.
                var modifiers = cooking.SelectMany(SeparateModifiers)
                    .Where(m => m.ProcessingStatus != KitchenOrderItemProcessingStatus.Served)
                    .ToList();
                if (cooking.Count > 0 || modifiers.Count > 0)
                {
                    // If the change fails while deleted items are in the batch, it is retried once
                    // without them; a failure with no deleted items, or a second failure, reaches
                    // Wrap.
                    try
                    {
                        Ops.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, cooking, modifiers,
                            KitchenOrderItemProcessingStatus.Served);
                    }
                    catch (Exception ex) when (cooking.Any(i => i.Deleted) || modifiers.Any(m => m.Deleted))
                    {
                        _log(LogLevel.Warning, $"kitchen order {kitchenOrder.Number}: deleted items not served, retrying without them", ex);
                        cooking = cooking.Where(i => !i.Deleted).ToList();
                        modifiers = modifiers.Where(m => !m.Deleted).ToList();
                        if (cooking.Count > 0 || modifiers.Count > 0)
                            Ops.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, cooking, modifiers,
                                KitchenOrderItemProcessingStatus.Served);
                    }
                    // The count is taken after any retry filtering, so deleted items that were
                    // dropped are not counted.
                    served += cooking.Count + modifiers.Count;
                }
                // The kitchen order is re-read after the item change, falling back to the old
                // snapshot; its own status is set to served only if it is not served already.
                var state = Ops.TryGetKitchenOrderById(kitchenOrder.Id) ?? kitchenOrder;
                if (TillKitchenStatuses.FromIiko(state.ProcessingStatus.ToString()) != TillKitchenStatus.Served)
                    Ops.SetKitchenOrderProcessingStatus(state, KitchenServed());
            }
            // Logged only when kitchen orders exist for the order.
            if (orders.Count > 0)
                _log(LogLevel.Information, $"kitchen of storned order {iikoOrderId}: {served} items served", null);
            return served;
        }

        /// <summary>Modifiers that go to the kitchen as separate items: those of a product
        /// item, or the common and component ones of a compound item.</summary>
        private static IEnumerable<IKitchenOrderModifierItem> SeparateModifiers(IKitchenOrderCookingItem item)
        {
            // Null modifier lists and missing components count as empty, and cooking items of any
            // other kind yield nothing.
            IReadOnlyList<IKitchenOrderModifierItem> none = Array.Empty<IKitchenOrderModifierItem>();
            IEnumerable<IKitchenOrderModifierItem> all;
            switch (item)
            {
                case IKitchenOrderProductItem product:
                    all = product.Modifiers ?? none;
                    break;
                case IKitchenOrderCompoundItem compound:
                    all = (compound.CommonModifiers ?? none)
                            .Concat(compound.PrimaryComponent?.Modifiers ?? none)
                            .Concat(compound.SecondaryComponent?.Modifiers ?? none);
                    break;
                default:
                    all = none;
                    break;
            }
            return all.Where(m => m != null && m.IsSeparate);
        }

        /// <summary>A closed order that is not yet on the iiko server is a transient error,
        /// storno is retried; an order deleted on the till needs a human.</summary>
        private static PastOrder PastOrderForStorno(Guid iikoOrderId)
        {
            PastOrder past;
            // Only a not_found error from the past-order call is treated as absent; any other
            // error propagates.
            try { past = Ops.GetPastOrder(iikoOrderId); }
            catch (Exception ex) when (TillErrors.Classify(ex).Kind == "not_found")
            { past = null; }
            if (past != null) return past;
            var order = Ops.TryGetOrderById(iikoOrderId);
            // A current order marked Deleted means it was removed on the till, so retrying cannot
            // help and a human is needed.
            if (order is { Status: OrderStatus.Deleted })
                throw new TillOperationException("deleted_on_till", "needs_human",
                    "Заказ удалён или сторнирован на кассе", false, null);
            // Any other absence is flagged as retryable, since the closed order may not yet have
            // reached the server.
            throw new TillOperationException("past_order_not_found", "transient",
                "Закрытого заказа пока нет на сервере iiko — сторно повторится", true, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StornoPastOrder(PastOrder past, string writeoff, ICredentials credentials,
                                            Action<LogLevel, string, Exception> log)
        {
            // Only the value "cafe" selects the removal type with write-off; any other value,
            // including null, selects the one without.
            var wanted = writeoff == "cafe" ? WriteoffType.Cafe : WriteoffType.None;
            // RemovalChoice.Pick is given a filter on the write-off type and a selector for
            // whether a comment is required; a null result stops the storno with a message that
            // depends on the write-off choice.
            var type = RemovalChoice.Pick(Ops.GetRemovalTypesToStornoPastOrderItems(),
                r => r.WriteoffType == wanted, r => r.CommentRequired);
            if (type == null)
                throw new TillOperationException("removal_type_not_found", "needs_human",
                    writeoff == "cafe" ? "На кассе нет типа удаления со списанием для сторно"
                                       : "На кассе нет типа удаления без списания для сторно",
                    false, null);
            var paymentTypes = Ops.GetPaymentTypesToStornoPastOrderItems();
            var paid = past.Payments.Select(p => p.PaymentType)
                .Where(t => t != null).Select(t => t.Id).ToList();
            // Picks the first payment type offered for storno whose id matches any payment type of
            // the past order; the error lists both sides so the mismatch can be seen.
            var payment = paymentTypes.FirstOrDefault(t => paid.Contains(t.Id))
                ?? throw new TillOperationException("storno_payment_type_not_found", "needs_human",
                    "Типом оплаты заказа нельзя сторнировать на этой кассе "
                    + $"(оплачен: {string.Join(", ", past.Payments.Select(p => p.PaymentType?.Name ?? "?"))}"
                    + $"; для сторно касса даёт: {string.Join(", ", paymentTypes.Select(t => t.Name))})", false, null);

            // With no taxation systems, one attempt is made with a null taxation. Otherwise they
            // are tried in order while the failure looks like a taxation refusal. For example,
            // with systems A, B and C, A refused moves to B and B refused moves to C, and a
            // refusal for C is thrown.
            var taxations = StornoTaxations();
            for (var step = 0; ; step++)
            {
                var taxation = taxations.Count > 0 ? taxations[step] : null;
                try
                {
                    // The kiosk payment guard expects a return for this order only while the
                    // storno call runs, and the scope is disposed right after it.
                    using (KioskPaymentGuard.ExpectReturn(past.OrderId))
                        Ops.StornoPastOrder(past, payment, type, past.RestaurantSection, past.OrderType,
                            credentials, null, taxation, null);
                    if (taxations.Count > 1)
                        log(LogLevel.Information, $"storno of {past.ExternalNumber} passed with taxation {taxation}", null);
                    break;
                }
                catch (Exception ex) when (step + 1 < taxations.Count && IsTaxationRefusal(ex))
                {
                    log(LogLevel.Warning, $"storno of {past.ExternalNumber}: fiscal register refused taxation {taxation}, trying {taxations[step + 1]}", ex);
                }
            }
        }

        /// <summary>Taxation systems offered for storno; empty where this iikoFront does not
        /// have them.</summary>
        private static IReadOnlyList<TaxationSystem?> StornoTaxations()
        {
            try
            {
                // An iikoFront without the taxation member gives an empty list, which makes the
                // storno loop do a single attempt with no taxation.
                return ReadStornoTaxations();
            }
            catch (Exception ex) when (ex is MissingMemberException or TypeLoadException
                                          or NotSupportedException)
            {
                return Array.Empty<TaxationSystem?>();
            }
        }

        /// <summary>
        /// A null answer from the API is treated as an empty list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IReadOnlyList<TaxationSystem?> ReadStornoTaxations()
            => (Ops.GetTaxationSystemsToStornoPastOrderItems() ?? Array.Empty<TaxationSystem>())
                .Select(t => (TaxationSystem?)t).ToList();

        /// <summary>True when any exception in the chain mentions the taxation system.</summary>
        internal static bool IsTaxationRefusal(Exception e)
        {
            // Walks the whole inner-exception chain and matches either marker without regard to
            // case; null messages count as empty.
            for (Exception current = e; current != null; current = current.InnerException)
            {
                var message = current.Message ?? "";
                if (message.IndexOf("СНО", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("taxation", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private ICredentials Credentials() => _cashier.Get();

        /// <summary>
        /// An unknown product id throws product_not_found, which aborts the calling operation.
        /// </summary>
        private static IProduct Product(Guid id)
            => Ops.TryGetProductById(id)
               ?? throw new TillOperationException("product_not_found", "not_found",
                   $"Позиции {id} нет на кассе", false, null);

        private void PayOrder(IOrder order, IReadOnlyList<OrderPayment> payments, ICredentials credentials)
        {
            // The cheque info may be null when this iikoFront lacks the constructor, and payment
            // then proceeds without it.
            var paper = PaperCheque();
            // One guard per payment id is created before paying and all are disposed in finally,
            // even when PayOrder throws.
            var disposables = payments
                .Select(p => KioskPaymentGuard.ExpectPayment(p.PaymentId)).ToList();
            try { Ops.PayOrder(order, true, credentials, paper); }
            finally { disposables.ForEach(d => d.Dispose()); }
        }

        private ChequeAdditionalInfo PaperCheque()
        {
            // Once the constructor is known to be missing, it is not tried again.
            if (Volatile.Read(ref _chequeCtorMissing) == 1) return null;
            try
            {
                return NewPaperCheque();
            }
            catch (Exception ex) when (ex is MissingMethodException or MissingMemberException)
            {
                // Exchange returns the previous value, so only the first thread to see the failure
                // logs it.
                if (Interlocked.Exchange(ref _chequeCtorMissing, 1) == 0)
                    _log(LogLevel.Warning,
                        "ChequeAdditionalInfo(needReceipt, …) is not available on this iikoFront, orders are paid without cheque info", ex);
                return null;
            }
        }

        /// <summary>
        /// Out of line so that a missing six-argument constructor fails here and is caught by
        /// PaperCheque; the first argument is passed as true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ChequeAdditionalInfo NewPaperCheque()
            => new(true, null, null, null, null, false);

        private static bool Processed(IPaymentType type)
        {
            // A type that can be processed externally is always added as processed.
            if (type.CanBeExternalProcessed) return true;
            var bound = BoundToKioskSystem(type.Id);
            var systemKey = PaymentSystemKey(type);
            // A type bound to the kiosk payment system, or whose system key equals the kiosk key,
            // is added as not processed; any other type throws needs_human with diagnostics,
            // showing "?" where a value could not be read.
            if (bound.GetValueOrDefault() || string.Equals(systemKey, KioskPaymentSystem.Key, StringComparison.OrdinalIgnoreCase))
                return false;
            throw new TillOperationException("payment_type_not_payable", "needs_human",
                $"Тип оплаты «{type.Name}» нельзя провести из плагина: в iikoOffice заведите внешний тип оплаты с платёжной системой «Veya киоск» и выберите его в настройке точки «тип оплаты киоска» "
                + $"(у типа: вид {type.Kind}, система «{systemKey ?? "?"}», в списке системы {(bound.HasValue ? bound.Value ? "да" : "нет" : "?")}, приём извне {(type.CanBeExternalProcessed ? "да" : "нет")})",
                false, null);
        }

        /// <summary>Whether the type is among the active payment types of the kiosk payment
        /// system; null where this iikoFront cannot tell.</summary>
        private static bool? BoundToKioskSystem(Guid typeId)
        {
            // Returns null instead of false when this iikoFront lacks the lookup, so Processed can
            // show the answer as unknown.
            try
            {
                return ActivePaymentTypesOfKioskSystem().Any(t => t.Id == typeId);
            }
            catch (Exception ex) when (ex is MissingMethodException or MissingMemberException
                                          or TypeLoadException)
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IReadOnlyList<IPaymentType> ActivePaymentTypesOfKioskSystem()
            => Ops.GetActivePaymentTypes(KioskPaymentSystem.Key);

        private static string PaymentSystemKey(IPaymentType type)
        {
            // Returns null when this iikoFront cannot give the payment system key; Processed then
            // relies on the bound check alone.
            try
            {
                return PaymentSystemKeyOf(type);
            }
            catch (Exception ex) when (ex is MissingMethodException or MissingMemberException
                                          or TypeLoadException)
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string PaymentSystemKeyOf(IPaymentType type)
            => Ops.GetPaymentSystemKey(type);

        private static IPaymentType PaymentType(OrderPayment payment)
        {
            // A payment with no type id, or with an id the till does not know, stops the operation
            // before anything is submitted.
            if (!payment.PaymentTypeId.HasValue)
                throw new TillOperationException("payment_type_not_set", "needs_human",
                    "Тип оплаты киоска не задан в настройках точки", false, null);
            return Ops.GetPaymentTypes().FirstOrDefault(t => t.Id == payment.PaymentTypeId.Value)
                ?? throw new TillOperationException("payment_type_not_found", "needs_human",
                    "Типа оплаты из настроек точки нет на кассе", false, null);
        }

        /// <summary>
        /// Any status other than Closed or Deleted maps to Open; the total is the order's result
        /// sum in the plugin's money units.
        /// </summary>
        private static TillOrder Map(IOrder order) => new()
        {
            Id = order.Id,
            Number = order.Number,
            ExternalNumber = order.ExternalNumber ?? "",
            Total = Money.FromTill(order.ResultSum),
            Status = order.Status == OrderStatus.Closed ? TillOrderStatus.Closed
                : order.Status == OrderStatus.Deleted ? TillOrderStatus.Deleted
                : TillOrderStatus.Open,
            PaymentIds = new HashSet<Guid>(order.Payments.Select(p => p.Id)),
        };

        /// <summary>An order of a closed shift: deleted or closed, total is the sum of its
        /// payments.</summary>
        private static TillOrder MapPast(PastOrder past) => new()
        {
            Id = past.OrderId,
            Number = past.Number,
            ExternalNumber = past.ExternalNumber ?? "",
            Total = Money.FromTill(past.Payments.Sum(p => p.Sum)),
            Status = past.Deleted ? TillOrderStatus.Deleted : TillOrderStatus.Closed,
            PastPayments = past.Payments
                .Select(p => new TillPastPayment
                {
                    PaymentTypeId = p.PaymentType?.Id,
                    Sum = Money.FromTill(p.Sum),
                })
                .ToList(),
        };

        /// <summary>
        /// Every public operation except CompositionProblem runs through here. A closed personal
        /// session becomes needs_human, TillOperationException passes through unchanged, and any
        /// other exception is classified by TillErrors.
        /// </summary>
        private T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (UserPersonalSessionNotOpenedException ex)
            {
                // The original exception is kept as the inner exception.
                throw new TillOperationException("personal_session_closed", "needs_human",
                    "У пользователя плагина не открыта личная смена", false, ex);
            }
            catch (Exception ex) when (ex is not TillOperationException)
            {
                throw TillErrors.Classify(ex);
            }
        }
    }
}
