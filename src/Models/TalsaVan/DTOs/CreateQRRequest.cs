/*
 * JSON body for creating a QR code; Newtonsoft attributes map each property to a lowercase key,
 * and every value, the sum included, is sent as a string.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    public class CreateQRRequest
    {
        [JsonProperty(PropertyName = "sum")]
        public string Sum { get; set; }
        [JsonProperty(PropertyName = "clientid")]
        public string Clientid { get; set; }
        [JsonProperty(PropertyName = "orderid")]
        public string Orderid { get; set; }
        [JsonProperty(PropertyName = "service_name")]
        public string Service_name { get; set; }
        [JsonProperty(PropertyName = "client_email")]
        public string Client_email { get; set; }
        [JsonProperty(PropertyName = "client_phone")]
        public string Client_phone { get; set; }
        [JsonProperty(PropertyName = "pstype")]
        public string Pstype { get; set; }
        [JsonProperty(PropertyName = "sign")]
        public string Sign { get; set; }
        [JsonProperty(PropertyName = "cart")]
        public string Cart { get; set; }
        /// <summary>
        /// Written under the "json" key; only the full constructor sets it, to the string "true".
        /// </summary>
        [JsonProperty(PropertyName = "json")]
        public string Json { get; set; }

        /// <summary>
        /// Leaves every property null, Json included, so an object built this way and serialized
        /// sends a null json value.
        /// </summary>
        public CreateQRRequest()
        {
        }

        /// <summary>
        /// Copies the arguments unchecked; the order matches CreateQRCode's constructor, so the
        /// same nine values can be passed to either type.
        /// </summary>
        public CreateQRRequest(string sum, string clientid, string orderid, string service_name, string client_email, string client_phone, string pstype, string sign, string cart)
        {
            Sum = sum;
            Clientid = clientid;
            Orderid = orderid;
            Service_name = service_name;
            Client_email = client_email;
            Client_phone = client_phone;
            Pstype = pstype;
            Sign = sign;
            Cart = cart;
            Json = "true";
        }
    }
}
