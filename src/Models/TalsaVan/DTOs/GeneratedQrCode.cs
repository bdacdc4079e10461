/*
 * Returned generate_qr_code element; qr, orderid and dateexp are all read as strings, so the order
 * id is not parsed to a long as it is in the request.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "generate_qr_code")]
    public class GeneratedQrCode
    {
        [XmlElement(ElementName = "qr")]
        public string Qr { get; set; }
        [XmlElement(ElementName = "orderid")]
        public string OrderId { get; set; }
        [XmlElement(ElementName = "dateexp")]
        public string Dateexp { get; set; }
    }
}
