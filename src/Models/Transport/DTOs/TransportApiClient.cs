/*
 * Posts JSON requests to the transport API at the base URL from settings and returns each reply's
 * status code and body. The constructor fetches a bearer token at once, blocking until it arrives,
 * and Request attaches that token to later calls. On a 401, Request throws if the body says the
 * login is not authorized; otherwise it fetches a new token and sends the request once more.
 * CheckOrdersStatus and CloseDeliveryOrderByID block on Request, then deserialize a 200 reply or
 * log the body and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Requests;
using Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Responses;
using Resto.Front.Plugin.TalsaVan.Properties;

namespace Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs
{
    /// <summary>
    /// Gets a bearer token on construction and renews it once when a request returns 401.
    /// </summary>
    public class TransportApiClient
    {
        /// <summary>
        /// Sent as the login in every token request; it also appears in the not-authorized check.
        /// </summary>
        public static readonly string ApiKey = Settings.Default.transportApiKey;
        public static readonly Guid OrganizationId = Settings.Default.transportOrganisationId;

        /// <summary>
        /// Empty while a new token is being fetched; it stays empty if that fetch throws.
        /// </summary>
        private string _token;
        /// <summary>
        /// One client per instance; the Authorization header set on its default headers stays in
        /// place for every later request.
        /// </summary>
        private readonly HttpClient _httpClient;

        public TransportApiClient()
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(Settings.Default.transportApiUrl)
            };
            // Throws from the constructor if the token request returns anything but 200.
            GetToken();
        }

        /// <summary>
        /// tokenRenewed marks a request that is being sent a second time after a new token, so it
        /// is not renewed again.
        /// </summary>
        private async Task<KeyValuePair<System.Net.HttpStatusCode, string>> Request<T>(string url, T requestObject, bool tokenRenewed = false)
        {
            var requestObjectString = JsonConvert.SerializeObject(requestObject, Formatting.Indented);
            var content = new StringContent(requestObjectString, System.Text.Encoding.UTF8, "application/json");

            // Every request except the token request carries the current token as a bearer header.
            if (!url.Contains("access_token"))
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _token);

            var response = await _httpClient.PostAsync(url, content);

            // Request bodies are logged, except the token request's body, which holds the API
            // login.
            if (!url.Contains("access_token"))
                PluginContext.Log.Info(requestObjectString ?? "");

            var responseString = await response.Content.ReadAsStringAsync();

            if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                return new KeyValuePair<System.Net.HttpStatusCode, string>(response.StatusCode, responseString);

            // A 401 naming this login is thrown as an exception, with no token renewal.
            if (responseString.Contains($"Login {ApiKey} is not authorized."))
                throw new Exception($"Login {ApiKey} is not authorized.");

            // A 401 to the token request itself, or to a request already sent again with a new
            // token, goes back to the caller.
            if (url.Contains("access_token") || tokenRenewed)
                return new KeyValuePair<System.Net.HttpStatusCode, string>(response.StatusCode, responseString);

            // After a new token the same request is sent again, once.
            GetToken();

            // Example: a status call gets a 401, a new token is fetched, and the call is sent
            // again; a second 401 is returned to the caller as it is.
            return await Request(url, requestObject, true);
        }

        private void GetToken()
        {
            // Cleared first, so the token request goes out while no token is stored.
            _token = string.Empty;

            var requestAccessToken = new AccessTokenRequest(ApiKey);
            // Blocks on the async Request with .Result.
            var response = Request("/api/1/access_token", requestAccessToken).Result;

            if (response.Key != System.Net.HttpStatusCode.OK)
                throw new Exception("An error occurred while trying to get a _token.");

            _token = JsonConvert.DeserializeObject<AccessToken>(response.Value).Token;
        }

        /// <summary>
        /// Returns the parsed status on a 200 reply; otherwise it logs the reply body as a warning
        /// and returns null.
        /// </summary>
        public StatusResponse CheckOrdersStatus(Guid correlationId)
        {
            var requestOrderStatus = new OrderStatusRequest(OrganizationId, correlationId);
            var response = Request("/api/1/commands/status", requestOrderStatus).Result;

            if (response.Key == System.Net.HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<StatusResponse>(response.Value);

            PluginContext.Log.Warn(response.Value);
            return null;
        }

        /// <summary>
        /// Asks the API to close the given delivery order. Returns the parsed reply on a 200, or
        /// null after logging the reply body.
        /// </summary>
        public Response CloseDeliveryOrderByID(Guid orderId)
        {
            var requestCloseOrder = new CloseOrderRequest(OrganizationId, orderId);
            var response = Request("/api/1/deliveries/close", requestCloseOrder).Result;

            if (response.Key == System.Net.HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<Response>(response.Value);

            PluginContext.Log.Warn(response.Value);
            return null;
        }
    }
}
