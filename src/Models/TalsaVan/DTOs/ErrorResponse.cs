/*
 * Error form of w3s.response: the shared Response fields plus a dev_message text.
 */
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs
{
    [XmlRoot(ElementName = "w3s.response")]
    public class ErrorResponse : Response
    {
        [XmlElement(ElementName = "dev_message")]
        public string DevMessage { get; set; }
    }
}
