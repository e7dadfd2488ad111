/*
 * Runs the client's network classes against a GameServer that each test starts on loopback and
 * disposes through await using. The websocket client is driven by polling: Until re-checks a
 * condition every 20 ms, so every connect and receive step is waited for. The tests cover four
 * areas: the join sequence, the world, tree, bush, node and map downloads, the store's credit
 * purchase and unpaid checkout, and the update download's size and hash checks. The update test
 * reaches the server through ToLoopback, which rewrites each request's origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.Stubs;
using Newtonsoft.Json;
using Xunit;

namespace AlleTo.Tests;

// The client's network classes against the server stand-in on a free loopback port.
public class GameServerTests
{
    /// <summary>
    /// Checks done before the deadline, so a condition already met passes at once; after 10 seconds
    /// the assert fails the test with "timed out".
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task NetClientHelloGetsWelcomeThenTheStateLists()
    {
        await using GameServer server = await GameServer.StartAsync();
        using var net = new NetClient();
        var got = new List<string>();
        net.Connect(WorldClient.ToWebSocketUrl(server.Address));
        await Until(() => net.State == NetState.Connected);
        net.Send(new HelloMsg { protocol = GameConfig.ProtocolVersion, name = "Tester" });
        // Each Poll hands the queued messages to the callback, which records their t field;
        // waiting stops at the first inventory message, the last type in the list asserted below.
        await Until(() => { net.Poll(m => got.Add(m.t)); return got.Contains("inventory"); });
        Assert.True(net.Welcomed);
        // Snapshot messages are dropped before comparing, so the assert fixes the order of the
        // welcome and state lists however many snapshots arrive between them.
        Assert.Equal(new[] { "welcome", "structures", "deployables", "treeStates", "bushStates", "nodeStates", "inventory" },
            got.Where(t => t != "snapshot").ToArray());
        Assert.Contains(server.Log, line => line.StartsWith("hello {", StringComparison.Ordinal) && line.Contains("\"Tester\""));
    }

    [Fact]
    public async Task WorldClientDownloadsAndValidatesTheWorld()
    {
        await using GameServer server = await GameServer.StartAsync();
        var terrain = new TerrainSampler(await WorldClient.DownloadWorldAsync(server.Address));
        Assert.False(terrain.IsWater(0, 0));
        Assert.True(terrain.IsWater(0, 40));
        List<TreeDef> trees = await WorldClient.DownloadTreesAsync(server.Address);
        Assert.Equal(new[] { "oak", "pine" }, trees.Select(t => t.species).Distinct().OrderBy(s => s));
        Assert.NotEmpty(await WorldClient.DownloadBushesAsync(server.Address));
        Assert.Equal(3, (await WorldClient.DownloadNodesAsync(server.Address)).Count);
        MapMeta map = await WorldClient.DownloadMapMetaAsync(server.Address);
        // The metadata must list exactly one layer; its image is checked against the first four
        // bytes of the PNG file signature.
        byte[] png = await WorldClient.DownloadMapImageAsync(server.Address, map.layers.Single().image);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
    }

    [Fact]
    public async Task StoreSellsForCreditsAndCheckoutStaysUnpaid()
    {
        await using GameServer server = await GameServer.StartAsync();
        const string email = "buyer@example.com", password = "correct horse battery";
        await AccountClient.RequestEmailAsync(server.Address, "register", email, password, CancellationToken.None);
        string session = await AccountClient.LoginAsync(server.Address, email, password, CancellationToken.None);
        // Binds the address and the session from login, so each call below names only the action,
        // its body and the reply type.
        Task<T> Store<T>(string action, object body) => StoreClient.Request<T>(server.Address, session, action, body, CancellationToken.None);

        StoreState state = await Store<StoreState>("state", new { });
        Assert.True(state.signedIn);
        Assert.Equal(0, state.credits);
        // With 0 credits the purchase is refused and surfaces as InvalidOperationException; the
        // same request succeeds once GiveCredits adds 500.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Store<StoreState>("purchase", new { skin = "indian" }));
        server.GiveCredits(email, 500);
        Assert.True((await Store<StoreState>("purchase", new { skin = "indian" })).Owns("indian"));
        StoreCheckout checkout = await Store<StoreCheckout>("checkout", new { credits = 1000, requestId = "r1" });
        Assert.False(checkout.paid);
        Assert.Equal("checkout.stripe.com", new Uri(checkout.url).Host);
        // After the 500 granted and the purchase the balance reads 0, so the 1000 credits asked
        // for by the unpaid checkout were not added.
        Assert.Equal(0, (await Store<StoreState>("state", new { })).credits);
    }

    // Sends the client's fixed update host to the stand-in's loopback origin.
    sealed class ToLoopback : DelegatingHandler
    {
        readonly Uri _origin;
        public ToLoopback(string origin) : base(new HttpClientHandler()) { _origin = new Uri(origin); }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Keeps the request's path and query and takes the scheme, host and port from the
            // origin, so the client's fixed manifest and payload URLs reach the server's Address.
            request.RequestUri = new Uri(_origin, request.RequestUri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task UpdateDownloadVerifiesThePayloadAndRefusesAWrongSizeOrHash()
    {
        await using GameServer server = await GameServer.StartAsync(latest: "0.10.2");
        using var http = new HttpClient(new ToLoopback(server.Address));
        var manifest = JsonConvert.DeserializeObject<UpdateManifest>(await http.GetStringAsync(ReleaseVersion.ManifestUrl));
        // The Guid's "N" format gives 32 hex digits, so each run gets its own directory; finally
        // deletes it recursively.
        string dir = Path.Combine(Path.GetTempPath(), "alleto-update-" + Guid.NewGuid().ToString("N"));
        try
        {
            string path = await UpdateDownload.Fetch(http, manifest, dir, null, CancellationToken.None);
            Assert.Equal(manifest.bytes, new FileInfo(path).Length);
            // One byte more than the real size must make Fetch throw InvalidDataException; the
            // size is restored before the hash case so that each case breaks one check.
            manifest.bytes++;
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownload.Fetch(http, manifest, dir, null, CancellationToken.None));
            manifest.bytes--;
            manifest.sha256 = new string('0', 64);
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownload.Fetch(http, manifest, dir, null, CancellationToken.None));
            // Only the file from the first, successful fetch remains, so neither refused download
            // left a file behind.
            Assert.Single(Directory.GetFiles(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
