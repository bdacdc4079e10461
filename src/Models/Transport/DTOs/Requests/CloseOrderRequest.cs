/*
 * Body for the delivery-close call: organizationId from the base class plus "orderId".
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Requests
{
    public class CloseOrderRequest : Request
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        public CloseOrderRequest(Guid organizationId, Guid orderId) : base(organizationId)
        {
            OrderId = orderId;
        }
    }
}
