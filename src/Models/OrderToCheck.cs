/*
 * Holds the per-order data saved as the order's TalsaVan JSON. The constructor fills every field
 * from its arguments, except InvoiceNumber, which it builds from the current local date and the
 * order number.
 */
using System;

namespace Resto.Front.Plugin.TalsaVan.Models
{
    /// <summary>
    /// Serialized to JSON as the order's TalsaVan external data.
    /// </summary>
    public class OrderToCheck
    {
        public Guid OrderId { get; set; }
        public long OrderNumber { get; set; }
        public long PaymentNumber { get; set; }
        public long InvoiceNumber { get; set; }
        public decimal OrderResultSum { get; set; }
        public string QrCode { get; set; }
        public string QrLink { get; set; }
        public long PkInvoiceId { get; set; }
        public string PkInvoiceLink { get; set; }

        public OrderToCheck(Guid orderId, long orderNumber, decimal orderResultSum, long paymentNumber, string qrCode,
            string qrLink, long pkInvoiceId, string pkInvoiceLink)
        {
            OrderId = orderId;
            OrderNumber = orderNumber;
            // Six date digits (ddMMyy) are followed by the order number and parsed: order 17 gives
            // "ddMMyy17". A leading zero in the day is lost in the parse, and a negative order
            // number makes long.Parse throw.
            InvoiceNumber = long.Parse(DateTime.Now.ToString("ddMMyy") + orderNumber.ToString());
            OrderResultSum = orderResultSum;
            PaymentNumber = paymentNumber;
            QrCode = qrCode;
            QrLink = qrLink;
            PkInvoiceId = pkInvoiceId;
            PkInvoiceLink = pkInvoiceLink;
        }
    }
}
