/*
 * The inner generate_qr_code element carries the pos id from settings, the order id, the amount,
 * the payment type and an expiry time.
 */
using System;
using System.Xml.Serialization;
using Resto.Front.Plugin.TalsaVan.Properties;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "generate_qr_code")]
    public class GenerateQrCode
    {
        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }
        [XmlElement(ElementName = "orderid")]
        public long Orderid { get; set; }
        [XmlElement(ElementName = "amount")]
        public decimal Amount { get; set; }
        [XmlElement(ElementName = "ptype")]
        public string Ptype { get; set; }
        [XmlElement(ElementName = "dateexp")]
        public string Dateexp { get; set; }

        public GenerateQrCode()
        {
        }

        public GenerateQrCode(long orderNumber, decimal sum)
        {
            Posid = Settings.Default.TALSAVAN_LK_USER;
            Orderid = orderNumber;
            Amount = sum;
            // Through this constructor the payment type is always the literal "sbp".
            Ptype = "sbp";
            // Expiry is local machine time plus five hours, written as yyyyMMdd HH:mm:ss; an order
            // built at 21:00 gets 02:00:00 with the next day's date.
            var dt = DateTime.Now.AddHours(5);
            Dateexp = dt.ToString("yyyyMMdd HH:mm:ss");
        }
    }
}
