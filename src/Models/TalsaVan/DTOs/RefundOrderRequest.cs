/*
 * A w3s.request envelope for a refund, carrying the request number, the signature and a nested
 * refundorder element; it has no top-level posid element.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "w3s.request")]
    public class RefundOrderRequest
    {
        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }
        [XmlElement(ElementName = "sign")]
        public string Sign { get; set; }
        [XmlElement(ElementName = "refundorder")]
        public Refundorder Refundorder { get; set; }

        public RefundOrderRequest()
        {
        }

        /// <summary>
        /// terminalId goes only into the nested element; terminal "T1", order 42 and amount 150.50
        /// become posid T1, orderid 42 and amount 150.50 inside refundorder.
        /// </summary>
        public RefundOrderRequest(string reqn, string sign, string terminalId, long orderNumber, decimal amount)
        {
            Reqn = reqn;
            Sign = sign;
            Refundorder = new Refundorder(terminalId, orderNumber, amount);
        }
    }
}
