/*
 * Plain holder for the QR creation fields, all kept as strings; unlike CreateQRRequest it has no
 * serialization attributes, no parameterless constructor and no json flag.
 */
namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    public class CreateQRCode
    {
        public string Sum { get; set; }
        public string Clientid { get; set; }
        public string Orderid { get; set; }
        public string Service_name { get; set; }
        public string Client_email { get; set; }
        public string Client_phone { get; set; }
        public string Pstype { get; set; }
        public string Sign { get; set; }
        public string Cart { get; set; }

        /// <summary>
        /// Assigns each argument to the property of the same name with no checks, so null or empty
        /// values pass through unchanged.
        /// </summary>
        public CreateQRCode(string sum, string clientid, string orderid, string service_name, string client_email, string client_phone, string pstype, string sign, string cart)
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
        }
    }
}
