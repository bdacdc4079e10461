/*
 * Wraps Newtonsoft.Json calls that turn request objects into indented JSON text and parse JSON
 * response text back into objects of the requested type.
 */
using Newtonsoft.Json;
using System.Xml;
using System.Xml.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models
{
    public static class JsonSerializeHelper
    {
        public static string SerializeRequest<T>(T objToSerialize)
        {
            return JsonConvert.SerializeObject(objToSerialize, Newtonsoft.Json.Formatting.Indented);
        }

        public static T DeserializeResponse<T>(string rawResponse)
        {
            return JsonConvert.DeserializeObject<T>(rawResponse);
        }
    }
}
