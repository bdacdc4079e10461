/*
 * A w3s.request envelope that asks for an SBP QR code, carrying the request number, signature, pos
 * id and a nested generate_qr_code element.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "w3s.request")]
    public class GenerateQRRequest
    {
        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }
        [XmlElement(ElementName = "sign")]
        public string Sign { get; set; }
        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }
        [XmlElement(ElementName = "generate_qr_code")]
        public GenerateQrCode GenerateQrCode { get; set; }

        public GenerateQRRequest()
        {
        }

        /// <summary>
        /// The top-level Posid comes from terminalId, but the nested GenerateQrCode takes its posid
        /// from settings, so the two values can differ.
        /// </summary>
        public GenerateQRRequest(string reqn, string sign, string terminalId, long orderNumber, decimal sum)
        {
            Reqn = reqn;
            Sign = sign;
            Posid = terminalId;
            GenerateQrCode = new GenerateQrCode(orderNumber, sum);
        }
    }
}
