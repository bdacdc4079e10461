/*
 * Turns request DTOs into XML text and parses response text back. SerializeRequest writes into a
 * memory stream with no namespaces or declaration, reloads that into an XmlDocument and returns
 * OuterXml, so the writer's indentation is lost. DeserializeResponse reads a string into the
 * requested type.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models
{
    public static class XmlSerializeHelper
    {
        public static string SerializeRequest<T>(T objToSerialize)
        {
            var document = new XmlDocument();
            using (var memStm = new MemoryStream())
            {
                var xns = new XmlSerializerNamespaces();
                // An empty prefix-to-namespace mapping keeps the serializer from adding xmlns:xsi
                // and xmlns:xsd to the root.
                xns.Add("", "");
                
                // Uses the runtime type, so a derived object passed as its base T is written as
                // itself; a null argument throws here.
                var xmlSerializer = new XmlSerializer(objToSerialize.GetType());
                var xmlWriterSettings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };

                using (var xw = XmlWriter.Create(memStm, xmlWriterSettings))
                {
                    xmlSerializer.Serialize(xw, objToSerialize, xns);
                }
                
                // The writer is disposed first so its content is flushed, then the stream is
                // rewound so Load reads from the start.
                if (memStm.Position > 0)
                {
                    memStm.Position = 0;
                }
                
                document.Load(memStm);
            }

            return document.OuterXml;
        }

        public static T DeserializeResponse<T>(string rawResponse)
        {
            using (var sr = new StringReader(rawResponse))
            {
                // The root element must match T's XmlRoot, or Deserialize throws an
                // InvalidOperationException.
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
            }
        }
    }
}
