/*
 * Common w3s.response fields: request number, return value and description, all strings;
 * ErrorResponse, GenerateQRResponse and InvoicesResponse extend it.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "w3s.response")]
    public class Response
    {
        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }
        [XmlElement(ElementName = "retval")]
        public string Retval { get; set; }
        [XmlElement(ElementName = "retdesc")]
        public string Retdesc { get; set; }
    }
}
