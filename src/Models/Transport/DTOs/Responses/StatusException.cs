/*
 * Error detail in a status response: its "message".
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Responses
{
    public class StatusException
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
