/*
 * Command status: its "state" and, when present, an "exception" with a message.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Responses
{
    public class StatusResponse
    {
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("exception")]
        public StatusException Exception { get; set; }
    }
}
