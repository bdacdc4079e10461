/*
 * outinvoices element; because Orders is a List marked XmlElement, each Order is written as a
 * sibling order element with no wrapper.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "outinvoices")]
    public class Outinvoices
    {
        [XmlElement(ElementName = "order")]
        public List<Order> Orders { get; set; }

        public Outinvoices()
        {
        }

        /// <summary>
        /// Keeps the input order and any duplicates; an empty list yields an outinvoices element
        /// with no children.
        /// </summary>
        public Outinvoices(List<long> ordersNumbers)
        {
            Orders = new List<Order>();
            foreach(var orderNumber in ordersNumbers)
                Orders.Add(new Order(orderNumber));
        }
    }
}
