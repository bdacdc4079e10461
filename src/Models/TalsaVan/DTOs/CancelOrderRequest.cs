/*
 * Envelope written as a w3s.request element holding the request number, the signature and a nested
 * cancelorder element built from one order number.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "w3s.request")]
    public class CancelOrderRequest
    {
        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }
        [XmlElement(ElementName = "sign")]
        public string Sign { get; set; }
        [XmlElement(ElementName = "cancelorder")]
        public CancelOrder CancelOrder { get; set; }

        public CancelOrderRequest()
        {
        }

        /// <summary>
        /// reqn and sign arrive already computed, and the pos id is filled inside CancelOrder from
        /// settings, not from an argument.
        /// </summary>
        public CancelOrderRequest(string reqn, string sign, long orderNumber)
        {
            Reqn = reqn;
            Sign = sign;
            CancelOrder = new CancelOrder(orderNumber);
        }
    }
}
