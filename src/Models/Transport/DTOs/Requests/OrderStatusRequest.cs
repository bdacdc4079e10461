/*
 * Body for the command-status call: organizationId plus the "correlationId" to look up.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Requests
{
    public class OrderStatusRequest : Request
    {
        [JsonProperty("correlationId")]
        public Guid CorrelationId { get; set; }

        public OrderStatusRequest(Guid organizationId, Guid correlationId) : base(organizationId)
        {
            CorrelationId = correlationId;
        }
    }
}
