/*
 * Wraps a gateway's invoice, payment and product endpoints behind one shared HttpClient. Invoice
 * and payment calls go through MakeRequestAsync against the base URL, and product calls go through
 * MakeImsRequestAsync against the optional IMS URL. Each of those two methods first fetches a
 * fresh token over Basic auth, so every public call costs two round trips. Most failures are
 * logged and returned as null, while a missing token throws. ConfigureHttpClient runs in the
 * constructor and sets BaseAddress, which the relative token URLs need.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan
{
    /// <summary>
    /// Each instance owns its own HttpClient, created in the constructor and never replaced.
    /// </summary>
    public class TalsaVanApiService
    {
        /// <summary>
        /// Shared by every request of this instance. Its BaseAddress matters for the relative token
        /// URLs sent through SendBasicAuthRequest, and for IMS endpoints when no IMS URL is set.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        /// <summary>
        /// Username and password form the Basic credential pair, encoded with Encoding.ASCII. They
        /// are sent on token requests and on every MakeRequestAsync call.
        /// </summary>
        private readonly string _username;
        private readonly string _password;
        /// <summary>
        /// May be null; the IMS token request then sends an empty service parameter.
        /// </summary>
        private readonly string _serviceId;
        /// <summary>
        /// Prefix for IMS endpoints with the trailing slash removed, so "/products" joins cleanly.
        /// A null value makes IMS endpoints relative to the base URL.
        /// </summary>
        private readonly string _imsUrl;

        public TalsaVanApiService(string baseUrl, string username, string password, string serviceId = null, string imsUrl = null)
        {
            if (!baseUrl.StartsWith("http://") && !baseUrl.StartsWith("https://"))
            {
                baseUrl = "https://" + baseUrl;
            }
            
            _httpClient = new HttpClient();
            _baseUrl = baseUrl.TrimEnd('/');
            _username = username;
            _password = password;
            _serviceId = serviceId;
            _imsUrl = imsUrl?.TrimEnd('/');
            
            ConfigureHttpClient();
        }

        /// <summary>
        /// Sets BaseAddress and makes JSON the only default Accept type, which every request from
        /// this client inherits.
        /// </summary>
        private void ConfigureHttpClient()
        {
            _httpClient.BaseAddress = new Uri(_baseUrl);
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Gets a bearer token for IMS calls with a Basic-auth GET. The token is accepted only when
        /// the JSON has result "success" and a non-empty token. An HTTP error, a rejected body or
        /// any exception, including unparsable JSON, yields null instead of a throw.
        /// </summary>
        public async Task<string> GetAuthImsTokenAsync()
        {
            try
            {
                PluginContext.Log.Info("Requesting IMS token from TalsaVan");

                // Relative URL, resolved against BaseAddress set in ConfigureHttpClient, so that
                // must run before any token request. The service id and user are escaped.
                var requestUrl = $"/info/settings/service-token?service={Uri.EscapeDataString(_serviceId ?? "")}&user={Uri.EscapeDataString(_username ?? "")}";

                // Выполняем запрос
                var response = await SendBasicAuthRequest(HttpMethod.Get, requestUrl);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PluginContext.Log.Error($"Failed to get IMS token. Status: {response.StatusCode}, Response: {errorContent}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(content);

                if (result["result"]?.ToString() != "success" ||
                    string.IsNullOrEmpty(result["token"]?.ToString()))
                {
                    PluginContext.Log.Error("Invalid IMS token received: " + content);
                    return null;
                }

                var token = result["token"].ToString();
                // Only the first five characters are logged. Math.Min keeps short tokens from
                // throwing, so "abc" logs as "abc...".
                PluginContext.Log.Info("IMS token received: " + token.Substring(0, Math.Min(5, token.Length)) + "...");

                return token;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error getting IMS token for shop {GetShopId()}: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Follows the same pattern as the IMS token, but only needs a non-empty token field; the
        /// result field is not checked.
        /// </summary>
        public async Task<string> GetAuthTokenAsync()
        {
            try
            {
                // Выполняем запрос
                var response = await SendBasicAuthRequest(HttpMethod.Get, "/info/settings/token");

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PluginContext.Log.Error($"Failed to get token PK. Status: {response.StatusCode}, Response: {errorContent}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(content);

                if (string.IsNullOrEmpty(result["token"]?.ToString()))
                {
                    PluginContext.Log.Error("Invalid token PK received: " + content);
                    return null;
                }

                var token = result["token"].ToString();
                PluginContext.Log.Info("Token PK received: " + token.Substring(0, Math.Min(5, token.Length)) + "...");

                return token;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error getting token PK for shop {GetShopId()}: {ex}");
                return null;
            }
        }


        /// <summary>
        /// Sends one IMS call with a fresh bearer token. A missing token throws before the try
        /// block, so that exception reaches the caller. Every later failure, including a 401, comes
        /// back as null.
        /// </summary>
        public async Task<JToken> MakeImsRequestAsync(HttpMethod method, string endpoint, object data = null)
        {
            PluginContext.Log.Info($"Making IMS request: {method} {endpoint}");
            var token = await GetAuthImsTokenAsync();

            if (string.IsNullOrEmpty(token))
            {
                throw new Exception("Unable to get IMS auth token");
            }

            try
            {
                // Absolute URL built by concatenation, so BaseAddress is ignored here; a null
                // _imsUrl leaves just the endpoint, which then resolves against the main base URL.
                // A GET carries its data as the query string, which is how GetProductsAsync and
                // SearchProductAsync pass limit, startFrom and name.
                var query = data != null && method == HttpMethod.Get
                    ? "?" + ConvertToKeyValuePairs(JObject.FromObject(data).ToObject<Dictionary<string, object>>())
                    : "";
                var request = new HttpRequestMessage(method, _imsUrl + endpoint + query);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                if (data != null && method != HttpMethod.Get)
                {
                    // Other methods carry the data as a JSON body.
                    request.Content = new StringContent(
                        JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                }

                var response = await _httpClient.SendAsync(request);

                // A 401 is logged as expiry and returns null without a retry; the next call
                // fetches a new token anyway.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Error("IMS Token expired");
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PluginContext.Log.Error($"IMS Request failed. Status: {response.StatusCode}, Reason: {response.ReasonPhrase}, Content: {errorContent}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                // The body is parsed as it is, so either an object or an array comes back. Invalid
                // JSON lands in the catch and yields null.
                return JToken.Parse(content);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error making IMS request: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Sends one invoice or payment call. Non-POST data goes into the query string, and POST
        /// data is form-encoded with the fetched token added as a field. Both kinds carry the Basic
        /// header too.
        /// </summary>
        public async Task<JToken> MakeRequestAsync(HttpMethod method, string endpoint, Dictionary<string, object> data)
        {
            var requestUrl = new Uri(new Uri(_baseUrl), endpoint);
            PluginContext.Log.Info($"Making request {method} to {requestUrl}:\n{JsonSerializeHelper.SerializeRequest(data)}");

            var token = await GetAuthTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                // Thrown outside the try, so it reaches the caller instead of becoming null.
                throw new Exception("Unable to get auth token");
            }

            try
            {
                if (method != HttpMethod.Post)
                {
                    // Формируем URL с query параметрами
                    string queryString = ConvertToKeyValuePairs(data);
                    // An empty dictionary gives an empty string, which leaves the URI without a
                    // "?".
                    if (!string.IsNullOrEmpty(queryString)) requestUrl = new UriBuilder(requestUrl) {Query = queryString}.Uri;
                }

                var request = new HttpRequestMessage(method, requestUrl);
                if (method == HttpMethod.Post)
                {
                    // Для POST добавляем тело запроса
                    data["token"] = token;
                    // The token assignment above writes into the caller's dictionary, which still
                    // holds the token after the call. Every value becomes text through ToString,
                    // and ReversePaymentAsync's refund_cart default is already the string "[]".
                    var formContent = new FormUrlEncodedContent(
                        data.Select(kvp => new KeyValuePair<string, string>(kvp.Key, kvp.Value.ToString()))
                    );
                    request.Content = formContent;
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                }

                // Добавляем заголовок Basic Auth
                var authValue = Convert.ToBase64String(
                    Encoding.ASCII.GetBytes($"{_username}:{_password}"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authValue);

                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Error("Token expired");
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PluginContext.Log.Error($"Request failed. Status: {response.StatusCode}, Reason: {response.ReasonPhrase}, Content: {errorContent}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();

                // Проверка, не пришел ли HTML вместо JSON
                if (content.StartsWith("<"))
                {
                    // This throw and the empty-body throw below are caught by the general catch
                    // further down. The caller then gets null, and only the log keeps the message.
                    throw new Exception("Сервер вернул HTML вместо JSON. Возможно ошибка API. Ответ: " + content.Substring(0, Math.Min(100, content.Length)) + "...");
                }

                if (string.IsNullOrWhiteSpace(content))
                {
                    throw new Exception("Пустой ответ от сервера");
                }

                return JToken.Parse(content);
            }
            catch (JsonReaderException ex)
            {
                // Malformed JSON is rethrown as a new exception. A throw from one catch clause is
                // not caught by the sibling catch below, so this parse failure reaches the caller.
                PluginContext.Log.Error($"Ошибка парсинга JSON: {ex.Message}");
                throw new Exception("Неверный формат ответа от сервера");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error making request: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Wraps the fields under a "product" key and POSTs them as a JSON body, e.g.
        /// {"product":{...}}.
        /// </summary>
        public async Task<JToken> AddProductAsync(Dictionary<string, object> product)
        {
            var requestData = new Dictionary<string, object>
            {
                ["product"] = product
            };
            return await MakeImsRequestAsync(HttpMethod.Post, "/products", requestData);
        }

        /// <summary>
        /// Passes no data, so the GET has no query string.
        /// </summary>
        public async Task<JToken> GetProductAsync(int productId)
        {
            return await MakeImsRequestAsync(HttpMethod.Get, $"/product/{productId}");
        }

        public async Task<JToken> GetProductsAsync(int startFrom = 0, int limit = 100)
        {
            // limit and startFrom travel in the query string of the GET.
            return await MakeImsRequestAsync(HttpMethod.Get, $"/products", new { limit, startFrom });
        }

        /// <summary>
        /// PATCH is not GET, so the wrapped data travels as a JSON body.
        /// </summary>
        public async Task<JToken> UpdateProductAsync(int productId, Dictionary<string, object> productData)
        {
            var method = new HttpMethod("PATCH");
            return await MakeImsRequestAsync(method, $"/product/{productId}", new { product = productData });
        }
        
        /// <summary>
        /// The name is escaped into the query, so "green tea" becomes "name=green%20tea".
        /// </summary>
        public async Task<JToken> SearchProductAsync(string name)
        {
            return await MakeImsRequestAsync(HttpMethod.Get, $"/products/search/", new {name});
        }

        public async Task<JToken> DeleteProductAsync(int productId)
        {
            return await MakeImsRequestAsync(HttpMethod.Delete, $"/product/{productId}");
        }

        /// <summary>
        /// Form-POSTs the caller's fields plus the token, and the dictionary is changed in place.
        /// </summary>
        public async Task<JToken> CreateInvoiceAsync(Dictionary<string, object> invoiceData)
        {
            return await MakeRequestAsync(HttpMethod.Post, "/change/invoice/preview/", invoiceData);
        }
        
        /// <summary>
        /// A GET with the id in the query, e.g. "?id=42". No token field is sent, only the Basic
        /// header.
        /// </summary>
        public async Task<JToken> CheckStatusInvoiceAsync(long invoiceId)
        {
            return await MakeRequestAsync(HttpMethod.Get, "/info/invoice/byid/", new Dictionary<string, object>
            {
                ["id"] = invoiceId
            });
        }
        
        /// <summary>
        /// Form-POSTs the id together with the token.
        /// </summary>
        public async Task<JToken> SendInvoiceAsync(int invoiceId)
        {
            var requestData = new Dictionary<string, object>
            {
                ["id"] = invoiceId
            };
            return await MakeRequestAsync(HttpMethod.Post, "/change/invoice/send/", requestData);
        }

        /// <summary>
        /// Adds refund_cart as the text "[]" only when the caller gave none, then form-POSTs. The
        /// caller's dictionary gains that key and the token.
        /// </summary>
        public async Task<JToken> ReversePaymentAsync(Dictionary<string, object> paymentData)
        {
            if (!paymentData.ContainsKey("refund_cart"))
            {
                paymentData["refund_cart"] = "[]";
            }
            return await MakeRequestAsync(HttpMethod.Post, "/change/payment/reverse/", paymentData);
        }

        /// <summary>
        /// Sets only the Basic header. A relative endpoint resolves against BaseAddress.
        /// </summary>
        private async Task<HttpResponseMessage> SendBasicAuthRequest(HttpMethod method, string endpoint)
        {
            var request = new HttpRequestMessage(method, endpoint);
            var authValue = Convert.ToBase64String(
                Encoding.ASCII.GetBytes($"{_username}:{_password}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authValue);

            return await _httpClient.SendAsync(request);
        }

        private string GetShopId()
        {
            var uri = new Uri(_baseUrl);
            return uri.Host.Split('.')[0];
        }
        
        /// <summary>
        /// Joins escaped key=value pairs with "&amp;" in the dictionary's enumeration order.
        /// {id=42} gives "id=42", and an empty dictionary gives "".
        /// </summary>
        private string ConvertToKeyValuePairs(Dictionary<string, object> data)
        {
            return string.Join("&", data.Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value.ToString())}"));
        }
    }
}
