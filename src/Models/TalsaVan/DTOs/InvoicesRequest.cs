/*
 * This is a w3s.request envelope that asks for the invoices of several orders. It carries the
 * request number, the signature, the pos id and an outinvoices list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "w3s.request")]
    public class InvoicesRequest
    {
        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }
        [XmlElement(ElementName = "sign")]
        public string Sign { get; set; }
        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }
        [XmlElement(ElementName = "outinvoices")]
        public Outinvoices Outinvoices { get; set; }

        public InvoicesRequest()
        {
        }

        /// <summary>
        /// Passes ordersNumbers to Outinvoices, which turns each number into an order element; a
        /// null list throws in that loop.
        /// </summary>
        public InvoicesRequest(string reqn, string sign, string terminalId, List<long> ordersNumbers)
        {
            Reqn = reqn;
            Sign = sign;
            Posid = terminalId;
            Outinvoices = new Outinvoices(ordersNumbers);
        }
    }
}
