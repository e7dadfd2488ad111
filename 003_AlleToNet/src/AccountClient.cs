using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlleTo.Net
{
    /// <summary>
    /// Sign-in, username and sign-out calls to the account service, with StoreClient's rules.
    /// </summary>
    public static class AccountClient
    {
        public static async Task<bool> IsRequiredAsync(string server, CancellationToken ct)
        {
            return (await Request(server, null, "required", new JObject(), ct))["required"]?.Value<bool>() ?? false;
        }

        /// <summary>
        /// With no email there is nothing to sign in (guest play): returns null without a request.
        /// </summary>
        public static async Task<string> LoginAsync(string server, string email, string password, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(email)) return null;
            return (await Request(server, null, "login", new JObject { ["email"] = email, ["password"] = password }, ct))["session"]?.Value<string>();
        }

        /// <summary>
        /// With requested null this reads the account's username; otherwise it sets it.
        /// A rejected session throws UnauthorizedAccessException.
        /// </summary>
        public static async Task<string> UsernameAsync(string server, string session, string requested, CancellationToken ct)
        {
            var payload = requested == null ? new JObject() : new JObject { ["username"] = requested };
            return (await Request(server, session, "username", payload, ct))["username"]?.Value<string>();
        }

        /// <summary>
        /// action is "register", "forgot" or "resend"; returns the service's message.
        /// </summary>
        public static async Task<string> RequestEmailAsync(string server, string action, string email, string password, CancellationToken ct)
        {
            return (await Request(server, null, action, new JObject { ["email"] = email, ["password"] = password }, ct))["message"]?.Value<string>();
        }

        public static Task LogoutAsync(string server, string session)
        {
            return Request(server, session, "logout", new JObject(), CancellationToken.None);
        }

        private static async Task<JObject> Request(string origin, string session, string action, JObject payload, CancellationToken ct)
        {
            var uri = new Uri(origin);
            // As in StoreClient: plain HTTP only for loopback, no redirects, no cookies.
            if (uri.Scheme != "https" && !uri.IsLoopback) throw new InvalidOperationException("Account requests require HTTPS.");
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            using (var http = new HttpClient(handler))
            using (var body = new StringContent(payload.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json"))
            {
                http.Timeout = TimeSpan.FromSeconds(45);
                if (!string.IsNullOrEmpty(session)) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session);
                using (var response = await http.PostAsync(origin + "/api/account/" + action, body, ct))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == HttpStatusCode.Unauthorized && action == "username") throw new UnauthorizedAccessException("Sign in again.");
                    string error = null;
                    JObject reply = null;
                    try { reply = JObject.Parse(text); error = reply["error"]?.Value<string>(); }
                    catch (JsonException) { }
                    if (!response.IsSuccessStatusCode || reply == null) throw new InvalidOperationException(error ?? "Account service unavailable. Try again.");
                    return reply;
                }
            }
        }
    }
}
