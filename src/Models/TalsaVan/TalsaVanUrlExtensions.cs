using System.Collections.Generic;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan
{
    public static class TalsaVanUrlExtensions
    {
        /// <summary>
        /// The service's endpoint URLs for the given API version, joined to the base URL and keyed
        /// by name. The service has one set of endpoints, so every version gets the same URLs.
        /// </summary>
        public static Dictionary<string, string> AddSuffixInTalsaVanURL(this string baseUrl, string version)
        {
            var url = baseUrl.TrimEnd('/') + "/";
            return new Dictionary<string, string>
            {
                { "refund_suffix", url + "change/payment/reverse/" }
            };
        }
    }
}
