/*
 * Body for the access-token call, serialized with the API login under "apiLogin".
 */
using Resto.Front.Plugin.TalsaVan.Properties;
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Requests
{
    public class AccessTokenRequest
    {
        [JsonProperty("apiLogin")]
        public string ApiLogin { get; set; }

        public AccessTokenRequest(string apiLogin)
        {
            ApiLogin = apiLogin;
        }
    }
}
