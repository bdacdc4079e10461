/*
 * Token response: "token" plus the inherited correlationId.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Responses
{
    public class AccessToken : Response
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
