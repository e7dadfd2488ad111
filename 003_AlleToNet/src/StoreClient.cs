/*
 * Posts store actions as JSON to a server and maps the replies to typed results or exceptions.
 * Request builds a new client for each call with redirects and cookies off, a 45 second timeout
 * and an optional bearer token, posts to the action's path under the origin, and deserializes a
 * successful body into T. A 410 reply to checkout becomes CheckoutExpiredException; other failures
 * become InvalidOperationException carrying the server's error text when the body has one.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlleTo.Net
{
    [Serializable] public sealed class StoreSkin { public string id, name; public int credits; }
    [Serializable] public sealed class StoreState {
        public int credits, minCredits, maxCredits;
        public bool signedIn, checkoutEnabled;
        /// <summary>
        /// Field initializers give non-null arrays when the reply omits these keys, so Owns and
        /// loops over skins or bundles need no null checks in that case.
        /// </summary>
        public string[] owned = { "african" };
        public StoreSkin[] skins = new StoreSkin[0];
        public int[] bundles = new int[0];
        public bool Owns(string id) => Array.IndexOf(owned, id) >= 0;
    }
    [Serializable] public sealed class StoreCheckout { public string url; public bool paid; }
    public sealed class CheckoutExpiredException : InvalidOperationException {
        public CheckoutExpiredException() : base("Checkout expired. Click checkout again to start a new purchase.") { }
    }

    public static class StoreClient
    {
        public static async Task<T> Request<T>(string origin, string session, string action, object payload, CancellationToken ct)
        {
            var uri = new Uri(origin);
            // Plain HTTP is refused, except to loopback hosts, before any request is made.
            if (uri.Scheme != "https" && !uri.IsLoopback) throw new InvalidOperationException("Store requests require HTTPS.");
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            using (var http = new HttpClient(handler))
            using (var body = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json"))
            {
                http.Timeout = TimeSpan.FromSeconds(45);
                if (!string.IsNullOrEmpty(session)) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session);
                using (var response = await http.PostAsync(origin + "/api/store/" + action, body, ct))
                {
                    // The body is read before the status check because the error path needs it.
                    string text = await response.Content.ReadAsStringAsync();
                    if (action == "checkout" && (int)response.StatusCode == 410) throw new CheckoutExpiredException();
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = null;
                        try { error = JObject.Parse(text)["error"]?.Value<string>(); }
                        catch (JsonException) { }
                        throw new InvalidOperationException(error ?? "Store unavailable. Try again.");
                    }
                    return JsonConvert.DeserializeObject<T>(text);
                }
            }
        }
    }
}
