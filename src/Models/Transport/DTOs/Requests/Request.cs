/*
 * Base request body that carries every call's "organizationId" as JSON.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Requests
{
    public class Request
    {
        [JsonProperty("organizationId")]
        public Guid OrganizationId { get; set; }

        public Request(Guid organizationId)
        {
            OrganizationId = organizationId;
        }
    }
}
