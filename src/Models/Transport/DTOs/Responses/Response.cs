/*
 * Base response: holds the "correlationId" returned by the API.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Responses
{
    public class Response
    {
        [JsonProperty("correlationId")]
        public Guid CorrelationId { get; set; }
    }
}
