/*
 * A w3s.response whose repeated invoices elements are gathered into a list of Invoices, next to
 * the Response fields.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "w3s.response")]
    public class InvoicesResponse : Response
    {
        [XmlElement(ElementName = "invoices")]
        public List<Invoices> Invoices { get; set; }
    }
}
