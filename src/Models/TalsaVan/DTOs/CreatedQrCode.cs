/*
 * Reply to the JSON QR creation call: payment_id is read into a long PaymentNumber, while qr_link
 * and qr_code stay strings.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    public class CreatedQrCode
    {
        [JsonProperty(PropertyName = "payment_id")]
        public long PaymentNumber { get; set; }
        [JsonProperty(PropertyName = "qr_link")]
        public string QrLink { get; set; }
        [JsonProperty(PropertyName = "qr_code")]
        public string QrCode { get; set; }
    }
}
