/*
 * Request shapes for creating, paying, deleting and storno of orders, plus conversion between long
 * minor-unit amounts and the till's decimal amounts. The shapes carry no logic. Their list
 * properties start as empty lists and several string properties start with fixed defaults, so an
 * object left partly unset still has usable values.
 */
using System;
using System.Collections.Generic;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core.Orders
{
    internal sealed class OrderModifier
    {
        public Guid ProductId { get; set; }
        public Guid? GroupId { get; set; }
        public int Amount { get; set; }
        /// <summary>Unit price of this single portion, minor units.</summary>
        public long Price { get; set; }
    }

    internal sealed class OrderLine
    {
        public Guid LineId { get; set; }
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
        public decimal Amount { get; set; }
        public long Price { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Starts as an empty list, so a line without modifiers can be enumerated without a null
        /// check.
        /// </summary>
        public List<OrderModifier> Modifiers { get; set; } = new List<OrderModifier>();
    }

    internal sealed class OrderDiscount
    {
        public Guid DiscountTypeId { get; set; }
        public long Sum { get; set; }
    }

    internal sealed class OrderPayment
    {
        public Guid PaymentId { get; set; }
        public Guid? PaymentTypeId { get; set; }
        public long Sum { get; set; }
        public string Method { get; set; } = "card";
    }

    internal sealed class OrderCreateRequest
    {
        public Guid OrderId { get; set; }
        public long ExpectedTotal { get; set; }
        public Guid? OrderTypeId { get; set; }
        public Guid? TableId { get; set; }
        public string Comment { get; set; }
        public string ExternalNumber { get; set; } = "";
        public string Source { get; set; } = "kiosk";
        public List<OrderLine> Lines { get; set; } = new List<OrderLine>();
        public List<OrderDiscount> Discounts { get; set; } = new List<OrderDiscount>();
        public List<OrderPayment> Prepayments { get; set; } = new List<OrderPayment>();
    }

    internal sealed class OrderPayRequest
    {
        public Guid OrderId { get; set; }
        public Guid IikoOrderId { get; set; }
        public List<OrderPayment> Payments { get; set; } = new List<OrderPayment>();
        /// <summary>
        /// Starts at 1, so a request that leaves this unset counts as the first attempt.
        /// </summary>
        public int Attempt { get; set; } = 1;
    }

    internal sealed class OrderDeleteRequest
    {
        public Guid OrderId { get; set; }
        public Guid? IikoOrderId { get; set; }
        public string ExternalNumber { get; set; } = "";
        public string Reason { get; set; } = "";
    }

    internal sealed class OrderStornoRequest
    {
        public Guid RefundId { get; set; }
        public Guid IikoOrderId { get; set; }
        /// <summary>none returns what came back to sale, cafe writes it off</summary>
        public string Writeoff { get; set; } = "none";
    }

    // Order amounts are kept in minor currency units; the till works in decimals.
    internal static class Money
    {
        /// <summary>
        /// One till unit equals 100 minor units, which gives two decimal places.
        /// </summary>
        private const decimal MinorUnits = 100m;

        /// <summary>Minor units to the till amount.</summary>
        public static decimal ToTill(long minor)
        {
            // Decimal division keeps the cents exact: 1234 becomes 12.34, and -5 becomes -0.05.
            return minor / MinorUnits;
        }

        /// <summary>A till amount to minor units.</summary>
        public static long FromTill(decimal amount)
        {
            // Fractions of a minor unit round half away from zero. For example, 12.345 times 100
            // is 1234.5, which gives 1235, and -0.005 gives -1. If the result exceeds the long
            // range, the explicit cast throws OverflowException.
            return (long)Math.Round(amount * MinorUnits, MidpointRounding.AwayFromZero);
        }
    }
}
