// Stand-in for AlleTo's account service (/api/account/*, plain and in memory), its store (/api/store/*,
// answering unpaid: no checkout is ever paid, and only a test's own in-process GiveCredits adds credits)
// and its update feed (/downloads/latest.json and the file it names).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using AlleTo.Core;
using AlleTo.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace AlleTo.Stubs;

public sealed partial class GameServer
{
    sealed class Account
    {
        public string Email, Password, Username;
        public int Credits;
        public readonly List<string> Owned = new List<string> { "african" };
    }

    readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Account> _sessions = new Dictionary<string, Account>();
    UpdateManifest _latest;
    byte[] _payload;
    /// <summary>The checkout request ids answered so far, and those that have expired and are still to be answered 410 once.</summary>
    readonly HashSet<string> _checkouts = new HashSet<string>(), _expired = new HashSet<string>();

    /// <summary>Adds credits to a registered account. For tests only: no request can do this.</summary>
    public void GiveCredits(string email, int credits)
    {
        lock (_accounts) _accounts[email].Credits += credits;
    }

    /// <summary>Lets every checkout answered so far expire, as a hosted checkout does after a while. For tests only.</summary>
    public void ExpireCheckouts()
    {
        lock (_accounts) _expired.UnionWith(_checkouts);
    }

    Account AccountOf(string session)
    {
        if (session == null) return null;
        lock (_accounts) return _sessions.GetValueOrDefault(session);
    }

    static string Bearer(HttpContext c)
    {
        string header = c.Request.Headers.Authorization;
        return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
    }

    static (object, int) Fail(string error, int status) => (new { error }, status);

    /// <summary>Sets the release the update feed offers (also for a test, while it runs).</summary>
    public void SetLatest(string version)
    {
        _payload = new byte[64 * 1024];
        new Random(1).NextBytes(_payload);
        _latest = new UpdateManifest { version = version, file = "AlleTo-Setup-" + version + ".exe",
            sha256 = Convert.ToHexStringLower(SHA256.HashData(_payload)), bytes = _payload.Length };
    }

    void MapServices(WebApplication app)
    {
        app.MapPost("/api/account/{action}", AccountRequest);
        app.MapPost("/api/store/{action}", StoreRequest);
        app.MapGet("/downloads/latest.json", c => WriteJson(c, new { _latest.version, _latest.file, _latest.sha256, _latest.bytes }));
        app.MapGet("/downloads/{file}", async c =>
        {
            if ((string)c.Request.RouteValues["file"] != _latest.file) { c.Response.StatusCode = 404; return; }
            c.Response.ContentType = "application/octet-stream";
            c.Response.ContentLength = _payload.Length;
            await c.Response.Body.WriteAsync(_payload);
        });
    }

    async Task AccountRequest(HttpContext c)
    {
        JObject body = await ReadJson(c);
        string email = ((string)body["email"] ?? "").Trim(), password = (string)body["password"] ?? "";
        string session = Bearer(c), requested = ((string)body["username"])?.Trim();
        Account me = AccountOf(session);
        (object body, int status) r;
        lock (_accounts)
        {
            switch ((string)c.Request.RouteValues["action"])
            {
                case "required": r = (new { required = AccountsRequired }, 200); break;
                case "register" when email.Length == 0 || password.Length < 12: r = Fail("Enter an email address and a password of 12–128 characters.", 400); break;
                case "register" when _accounts.ContainsKey(email): r = Fail("An account with this email already exists.", 409); break;
                case "register":
                    _accounts[email] = new Account { Email = email, Password = password };
                    r = (new { message = "Account created. It is ready: you can sign in now." }, 200);
                    break;
                case "forgot": r = (new { message = "If an account exists for this email, a reset link has been sent." }, 200); break;
                case "resend": r = (new { message = "If this account needs verifying, a new link has been sent." }, 200); break;
                case "login" when _accounts.TryGetValue(email, out Account known) && known.Password == password:
                    session = Guid.NewGuid().ToString("N");
                    _sessions[session] = known;
                    r = (new { session }, 200);
                    break;
                case "login": r = Fail("Wrong email or password.", 401); break;
                case "username" when me == null: r = Fail("Sign in again.", 401); break;
                case "username" when string.IsNullOrEmpty(requested) || requested == me.Username: r = (new { username = me.Username }, 200); break;
                case "username" when me.Username != null: r = Fail("Your username is already chosen and cannot be changed.", 409); break;
                case "username" when _accounts.Values.Any(a => string.Equals(a.Username, requested, StringComparison.OrdinalIgnoreCase)):
                    r = Fail("That username is taken.", 409);
                    break;
                case "username":
                    me.Username = requested;
                    r = (new { username = requested }, 200);
                    break;
                case "logout":
                    if (session != null) _sessions.Remove(session);
                    r = (new { }, 200);
                    break;
                default: r = Fail("Not found.", 404); break;
            }
        }
        await WriteJson(c, r.body, r.status);
    }

    static int Price(int skin) => skin == 0 ? 0 : 500;

    StoreState StateOf(Account me) => new StoreState
    {
        credits = me?.Credits ?? 0, minCredits = 50, maxCredits = 100000, signedIn = me != null, checkoutEnabled = true,
        owned = me?.Owned.ToArray() ?? new[] { "african" }, bundles = new[] { 500, 1000, 2500, 5000 },
        skins = SocialRules.AppearanceIds.Select((id, i) => new StoreSkin { id = id, name = SocialRules.AppearanceNames[i], credits = Price(i) }).ToArray(),
    };

    async Task StoreRequest(HttpContext c)
    {
        JObject body = await ReadJson(c);
        Account me = AccountOf(Bearer(c));
        string skin = (string)body["skin"], requestId = (string)body["requestId"] ?? "";
        int index = Array.IndexOf(SocialRules.AppearanceIds, skin), credits = (int?)body["credits"] ?? 0;
        (object body, int status) r;
        lock (_accounts)
        {
            switch ((string)c.Request.RouteValues["action"])
            {
                case "state": r = (StateOf(me), 200); break;
                case "purchase" when me == null: r = Fail("Sign in to purchase skins.", 401); break;
                case "purchase" when index < 0: r = Fail("Unknown skin.", 404); break;
                case "purchase" when !me.Owned.Contains(skin) && me.Credits < Price(index):
                    r = Fail("You need " + (Price(index) - me.Credits).ToString("N0") + " more credits for " + SocialRules.AppearanceNames[index] + ".", 402);
                    break;
                case "purchase":
                    if (!me.Owned.Contains(skin)) { me.Credits -= Price(index); me.Owned.Add(skin); }
                    r = (StateOf(me), 200);
                    break;
                case "checkout" when me == null: r = Fail("Sign in to buy credits.", 401); break;
                case "checkout" when credits < 50 || credits > 100000: r = Fail("Enter 50–100,000 whole credits.", 400); break;
                case "checkout" when _expired.Remove(requestId):
                    // Answered once: the id is then forgotten, so the same id starts a new checkout.
                    _checkouts.Remove(requestId);
                    r = Fail("Checkout expired.", 410);
                    break;
                case "checkout":
                    _checkouts.Add(requestId);
                    r = (new StoreCheckout { paid = false, url = "https://checkout.stripe.com/c/pay/cs_test_" + Guid.NewGuid().ToString("N") }, 200);
                    break;
                default: r = Fail("Not found.", 404); break;
            }
        }
        await WriteJson(c, r.body, r.status);
    }
}
