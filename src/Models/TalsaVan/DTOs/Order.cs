/*
 * One order element holding one order id; Outinvoices repeats it once for each requested order.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "order")]
    public class Order
    {
        [XmlElement(ElementName = "orderid")]
        public long Orderid { get; set; }

        public Order()
        {
        }

        public Order(long orderNumber) => Orderid = orderNumber;
    }
}
