/*
 * refundorder element with pos id, order id and refund amount; unlike CancelOrder, the pos id
 * comes from the caller instead of from settings.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "refundorder")]
    public class Refundorder
    {
        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }
        [XmlElement(ElementName = "orderid")]
        public long Orderid { get; set; }
        [XmlElement(ElementName = "amount")]
        public decimal Amount { get; set; }

        public Refundorder()
        {
        }

        public Refundorder(string terminalId, long orderNumber, decimal amount)
        {
            Posid = terminalId;
            Orderid = orderNumber;
            Amount = amount;
        }
    }
}
