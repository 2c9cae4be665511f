/*
 * Data shapes for the Waiter layer. WaiterOrderData holds one decoded read of an order: its
 * discounts one entry per account, and its raw lines, each with discounts keyed by type.
 * WaiterOrders.ToOrder reduces that to WaiterOrder, the clipped view a phone receives. The
 * nullable OfferDiscount and Lines are skipped by Newtonsoft.Json when null, so they appear only
 * when an OFFER type was given. WaiterEdit carries what a phone may ask to change, and WaiterLogin
 * says who a password resolves to. DiscountOf sums every entry of a type: entries (A,200), (A,150)
 * and (B,50) give 350 for A and 0 for a type with no entries.
 */
using System.Collections.Generic;
using System.Linq;
using Velnoren.Iiko.Core.Waiter;
using Newtonsoft.Json;

namespace Velnoren.Iiko.Core.Waiter
{
    /// <summary>An open order as a phone sees it: which table, who opened it, how it stands.
    /// Tables are plain labels (№ 4, «у окна») — never ids, never the hall plan.</summary>
    internal sealed class WaiterOrder
    {
        /// <summary>The iiko order id. An internal handle like our own ids: opaque, never a number
        /// or a lifetime — the admin passes it back and the Core looks the order up again, so a
        /// closed or deleted one comes back dead rather than acted on.</summary>
        public System.Guid IikoOrderId { get; set; }

        /// <summary>The waiter-facing number, like on the chit and the screen.</summary>
        public int Number { get; set; }

        /// <summary>Open or preliminarily closed (preliminary rounds exist). Unknown states
        /// are reported as open — never guessed.</summary>
        public string Status { get; set; } = "open";

        /// <summary>
        /// Copied straight from WaiterOrderData.OpenedAt, which also defaults to an empty string.
        /// </summary>
        public string OpenedAt { get; set; } = "";

        /// <summary>Every table the order sits at; a split spans several.</summary>
        public List<WaiterTable> Tables { get; set; } = new List<WaiterTable>();

        /// <summary>
        /// May be null, because WaiterOrders.User returns null for a null waiter.
        /// </summary>
        public WaiterUser Waiter { get; set; }

        /// <summary>
        /// ToOrder clamps a negative count to 0.
        /// </summary>
        public int Guests { get; set; }

        /// <summary>
        /// Both sums are copied unchanged from WaiterOrderData. Discounts are reported in the
        /// separate fields below.
        /// </summary>
        public long FullSum { get; set; }

        public long ResultSum { get; set; }

        /// <summary>The discounts of our own discount type, summed over every account.</summary>
        public long OurDiscount { get; set; }

        /// <summary>What the other discount types account for, the OFFER excluded.</summary>
        public long OtherDiscounts { get; set; }

        /// <summary>
        /// ToOrder clips this to MaxPhone (30) characters and keeps null as null.
        /// </summary>
        public string GuestPhone { get; set; }

        /// <summary>What an OFFER counts on this order (v1.0.21). Set only when an OFFER type is
        /// given — null otherwise. Nullable + omitted: a v1.0.20 response must not grow a required
        /// property.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? OfferDiscount { get; set; }

        /// <summary>Per-line sums, present only when an OFFER type is given (v1.0.21): applying
        /// one-minus-one needs to know exactly which lines it touches. Every other caller keeps its
        /// v1.0.20 bytes.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<WaiterLine> Lines { get; set; }

        /// <summary>
        /// Holds at most MaxItems (30) rows, the first ones in data order, with names clipped to
        /// 200 characters and never null.
        /// </summary>
        public List<WaiterItem> Items { get; set; } = new List<WaiterItem>();
    }

    /// <summary>A line merged on product and size: how many, and its sum with the OFFER and bonus
    /// discounts added back.</summary>
    internal sealed class WaiterLine
    {
        /// <summary>
        /// Together with SizeId, this is the merge key in WaiterOrders.Lines.
        /// </summary>
        public System.Guid ProductId { get; set; }

        /// <summary>
        /// A null size is a key value of its own, so an unsized product and a sized one never
        /// merge.
        /// </summary>
        public System.Guid? SizeId { get; set; }

        /// <summary>
        /// The summed Amount of every raw line merged into this one.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Paid sum plus the OFFER and bonus discounts, summed over merged rows. For example, 900
        /// paid + 300 OFFER + 100 bonus gives 1300.
        /// </summary>
        public long Sum { get; set; }
    }

    /// <summary>
    /// A table label. ToOrder clips Name and Section to MaxTableText (100) characters, and both may
    /// be null.
    /// </summary>
    internal sealed class WaiterTable
    {
        public int Number { get; set; }

        public string Name { get; set; }

        public string Section { get; set; }
    }

    /// <summary>
    /// ToOrder's User copies this, clipping Name to 200 characters and turning a null Name into an
    /// empty string.
    /// </summary>
    internal sealed class WaiterUser
    {
        public System.Guid Id { get; set; }

        public string Name { get; set; } = "";
    }

    /// <summary>An order row: the dish, how many, and its sum.</summary>
    internal sealed class WaiterItem
    {
        /// <summary>
        /// ToOrder never leaves this null: a null name becomes an empty string.
        /// </summary>
        public string Name { get; set; } = "";

        public decimal Amount { get; set; }

        public long Sum { get; set; }
    }

    /// <summary>
    /// One raw order row before merging. Several rows can share one (ProductId, SizeId) pair.
    /// </summary>
    internal sealed class WaiterLineData
    {
        /// <summary>What these cents buy: the product and its SIZE (a line is unique on the pair,
        /// «Лавандовый Чай» 400 и 600).</summary>
        public System.Guid ProductId { get; set; }

        public System.Guid? SizeId { get; set; }

        /// <summary>
        /// Lines skips rows with zero or negative Amount, and rows with an empty ProductId.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Sum after the line's discounts. Lines adds back only the OFFER and bonus entries of
        /// Discounts.
        /// </summary>
        public long Sum { get; set; }

        /// <summary>Per-program discounts on the line, by DISCOUNT TYPE id.</summary>
        public Dictionary<System.Guid, long> Discounts { get; set; } = new Dictionary<System.Guid, long>();
    }

    /// <summary>
    /// One discount entry on one account. A type may show up in several of them.
    /// </summary>
    internal sealed class WaiterDiscount
    {
        public System.Guid TypeId { get; set; }

        public long Sum { get; set; }
    }

    /// <summary>Everything read from one order, decoded once: the public view and every answer the
    /// Veya Waiter layer needs. One read, two consumers — no second read to drift apart.</summary>
    internal sealed class WaiterOrderData
    {
        public System.Guid Id { get; set; }

        public int Number { get; set; }

        /// <summary>
        /// IsOpen is true for Open and Bill. StatusOf reports every status other than Bill as
        /// "open".
        /// </summary>
        public WaiterOrderStatus Status { get; set; }

        public WaiterUser Waiter { get; set; }

        public int Guests { get; set; }

        public long FullSum { get; set; }

        public long ResultSum { get; set; }

        public string GuestPhone { get; set; }

        /// <summary>Preliminary is open too. Anything else — closed, deleted, committed —
        /// can be neither edited nor paid.</summary>
        public bool IsOpen => Status == WaiterOrderStatus.Open || Status == WaiterOrderStatus.Bill;

        /// <summary>The summed discounts of one discount type, over every account (a split splits
        /// the rows).</summary>
        public long DiscountOf(System.Guid typeId) => Discounts
            .Where(d => d.TypeId == typeId)
            .Sum(d => d.Sum);

        /// <summary>How many discount entries the type has on the order.</summary>
        public int DiscountCount(System.Guid typeId) => Discounts.Count(d => d.TypeId == typeId);

        public string OpenedAt { get; set; } = "";

        public List<WaiterTable> Tables { get; set; } = new List<WaiterTable>();

        /// <summary>The order's discounts, one entry per account — a type may appear on several.</summary>
        public List<WaiterDiscount> Discounts { get; set; } = new List<WaiterDiscount>();

        public List<WaiterItem> Items { get; set; } = new List<WaiterItem>();

        /// <summary>
        /// Raw rows. WaiterOrders.Lines merges these only when an OFFER type is given.
        /// </summary>
        public List<WaiterLineData> Lines { get; set; } = new List<WaiterLineData>();
    }

    /// <summary>What an apply is allowed to ask for: a transaction type and a sum, and nothing
    /// else — no account, no programme. The accounts are named by the Core, never by the phone
    /// (Честные границы, Cluster layer).</summary>
    internal sealed class WaiterEdit
    {
        /// <summary>The bonus transaction-type id and the SPEND it asks for (0 keeps the discount's
        /// count); both absent leaves the discounts alone.</summary>
        public System.Guid? DiscountTypeId { get; set; }

        /// <summary>
        /// Used together with DiscountTypeId, which is what makes ChangesDiscount true.
        /// </summary>
        public long DiscountSum { get; set; }

        /// <summary>An OFFER (v1.0.21): the minus-one discount type and its sum. Absent leaves the
        /// registered OFFER alone.</summary>
        public System.Guid? OfferTypeId { get; set; }

        /// <summary>
        /// Used together with OfferTypeId.
        /// </summary>
        public long OfferSum { get; set; }

        /// <summary>Whether the edit touches a discount at all: a bonus or an OFFER type is named.</summary>
        public bool ChangesDiscount => DiscountTypeId.HasValue || OfferTypeId.HasValue;

        /// <summary>The order's phone: null leaves it alone, an empty string DELETES it — a
        /// first-class operation now (v1.0.19): the guest who typed a wrong number is sent into a
        /// dead-end when the edit honoured only non-empty wishes, and the admin had to fall back
        /// to the POS. The edit tells us whether the wish stood at all (ChangePhone), so an absent
        /// field still reads «don't touch» (Честные границы, Cluster layer).</summary>
        public bool ChangePhone { get; set; }

        /// <summary>
        /// Read only when ChangePhone is true, and an empty string then deletes the phone.
        /// </summary>
        public string Phone { get; set; }
    }

    /// <summary>Who an Veya Waiter password resolves to — identity and policy, never a credential
    /// to hand a phone (Честные границы: method-level allowlist): the director's Waiter password
    /// counts only as that user's identity, never as anybody's credentials.</summary>
    internal sealed class WaiterLogin
    {
        /// <summary>The user's Credentials — kept by whatever calls this (the Core carries it to
        /// later Waiter calls as WaiterLogin.Credentials); never returned to a phone.</summary>
        public object Credentials { get; set; } = new object();

        public System.Guid UserId { get; set; }

        public string Name { get; set; } = "";

        /// <summary>Whether the user's personal shift is open on the Waiter context: the alert
        /// when a password is checked on a closed shift, and a precondition for orders.</summary>
        public bool ShiftOpen { get; set; }

        /// <summary>
        /// Permission flags. WaiterErrors has matching veto errors, NoRightsDiscount and
        /// NoRightsCancelBill.
        /// </summary>
        public bool CanDiscount { get; set; }

        public bool CanCancelBill { get; set; }
    }
}
