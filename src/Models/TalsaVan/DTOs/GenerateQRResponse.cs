/*
 * A w3s.response carrying the Response fields plus the generated code in the generate_qr_code
 * element.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "w3s.response")]
    public class GenerateQRResponse : Response
    {
        [XmlElement(ElementName = "generate_qr_code")]
        public GeneratedQrCode GenerateQrCode { get; set; }
    }
}
