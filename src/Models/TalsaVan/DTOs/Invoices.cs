using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs;

/// <summary>
/// Maps one invoice from the gateway's JSON; property names differ from the JSON keys shown.
/// </summary>
[JsonObject("invoices")]
public class Invoices
{
    
    public Invoices() {}
    
    [JsonProperty("id")]
    public long InvoiceId { get; set; }
    
    [JsonProperty("status")]
    public string State { get; set; }
    
    [JsonProperty("orderid")]
    public long OrderId { get; set; }

    [JsonProperty("pay_amount")]
    public decimal Amount { get; set; }
    
    /// <summary>
    /// Nullable, so an invoice with no payment deserializes without error.
    /// </summary>
    [JsonProperty("paymentid")]
    public long? PaymentId { get; set; }
}
