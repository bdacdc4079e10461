/*
 * XML body of a cancel request; the parameterless constructor lets XmlSerializer build it, and the
 * other takes the pos id from the TALSAVAN_LK_USER setting and the order number from the caller.
 */
using System.Xml.Serialization;
using Resto.Front.Plugin.TalsaVan.Properties;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "cancelorder")]
    public class CancelOrder
    {
        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }
        [XmlElement(ElementName = "orderid")]
        public long Orderid { get; set; }

        public CancelOrder()
        {
        }

        public CancelOrder(long orderNumber)
        {
            Posid = Settings.Default.TALSAVAN_LK_USER;
            Orderid = orderNumber;
        }
    }
}
