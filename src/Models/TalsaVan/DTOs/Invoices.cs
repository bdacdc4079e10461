using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs;

/// <summary>
/// Maps one invoice from the gateway's JSON or XML; property names differ from the keys shown.
/// </summary>
[JsonObject("invoices")]
public class Invoices
{
    
    public Invoices() {}
    
    [JsonProperty("id")]
    [XmlElement(ElementName = "id")]
    public long InvoiceId { get; set; }
    
    [JsonProperty("status")]
    [XmlElement(ElementName = "status")]
    public string State { get; set; }
    
    [JsonProperty("orderid")]
    [XmlElement(ElementName = "orderid")]
    public long OrderId { get; set; }

    [JsonProperty("pay_amount")]
    [XmlElement(ElementName = "pay_amount")]
    public decimal Amount { get; set; }
    
    /// <summary>
    /// Nullable, so an invoice with no payment deserializes without error.
    /// </summary>
    [JsonProperty("paymentid")]
    [XmlElement(ElementName = "paymentid")]
    public long? PaymentId { get; set; }
}
