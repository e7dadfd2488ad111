using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Net;
using AlleTo.Stubs;
using Xunit;

namespace AlleTo.Tests;

// The store and appearance jobs (UI/AppearancePicker.cs, StoreClient) and the update jobs (UI/PauseMenu.cs
// ReleasePanel/ReleaseStatus, UpdateDownload), through the Player. The client calls fixed https hosts
// (game.example, game-store.example, game-updates.example): the Player is given a CONNECT proxy on loopback
// (HTTPS_PROXY) that tunnels them to the server stand-in's https port, whose certificate it trusts (SSL_CERT_FILE).
public class StoreAndUpdateJobTests
{
    const string Release = "Text AlleToMainMenu/ReleaseCard/Release/Version: Installed 0.10.1";
    const string Store = "AlleToMainMenu/CharacterStoreOverlay/StorePanel/Viewport/Content/", Password = "correct horse battery";
    static readonly CancellationToken None = CancellationToken.None;

    // Jobs 13 and 14: the check at start finds the feed's release current, "Check updates" then finds a newer
    // one, and with the feed unreachable says so. "Update now" runs the installer only on Windows: here it
    // downloads nothing (UpdateDownload's size and hash checks are GameServerTests').
    [Fact]
    public async Task UpdateCheckShowsEachOutcomeAndInstallDoesNothingOffWindows()
    {
        await using GameServer server = await GameServer.StartAsync(https: true, httpsPort: 0);
        using var proxy = new HostsProxy(server.HttpsPort);
        await using PlayerRun player = PlayerRun.Start(proxy.Env(server), "-batchmode");
        await player.WaitForAsync(l => l == Release + " · Latest 0.10.1 · Up to date");
        server.SetLatest("0.10.2");
        await player.SendAsync("click CheckUpdates");
        await player.WaitForAsync(l => l == Release + " · Latest 0.10.2\\nUpdate now downloads, installs and restarts the game");
        await player.SendAsync("click UpdateNow");
        await Task.Delay(2000);
        proxy.Target = 0;
        await player.SendAsync("click CheckUpdates");
        await player.WaitForAsync(l => l == Release + "\\nUpdate check unavailable — try again later");
        Assert.DoesNotContain(player.Lines, l => l.Contains("Downloading") || l.StartsWith("click: nothing active"));
        Assert.DoesNotContain("updates.example:443", proxy.Asked);
    }

    // An account EMAIL with the username Ada on the stand-in (made through the account client); returns a session.
    static async Task<string> AccountAsync(GameServer server, string email)
    {
        await AccountClient.RequestEmailAsync(server.Address, "register", email, Password, None);
        string session = await AccountClient.LoginAsync(server.Address, email, Password, None);
        await AccountClient.UsernameAsync(server.Address, session, "Ada", None);
        return session;
    }

    // Signs in through the menu (or plays as a guest where accounts are off) and opens the character store.
    static async Task<PlayerRun> OpenStoreAsync(GameServer server, HostsProxy proxy, string email = null)
    {
        PlayerRun player = PlayerRun.Start(proxy.Env(server), "-batchmode");
        if (email != null)
        {
            await player.WaitForAsync(l => l == "Text AlleToMainMenu/Card/Heading: Sign in to AlleTo");
            await player.SendAsync("type Email " + email, "type Password " + Password);
        }
        await player.WaitForAsync(l => l == "Button AlleToMainMenu/Card/CharacterStore: Character selection  /  Store");
        await player.SendAsync("click CharacterStore");
        await player.WaitForAsync(l => l.StartsWith("Text " + Store + "Skin_agartha/Price: "));
        return player;
    }

    static Task<string> StatusAsync(PlayerRun player, string status) => player.WaitForAsync(l => l == "Text " + Store + "Status: " + status);

    // Job 12 (and job 8's list as the preview shows it): the store opens on ORIGIN's state without a session
    // and the PNG is written.
    [Fact]
    public async Task StorePreviewShowsTheStoreAndWritesAPng()
    {
        await using GameServer server = await GameServer.StartAsync();
        string shot = Path.Combine(Path.GetTempPath(), "alleto-store-" + Guid.NewGuid().ToString("N") + ".png");
        await using PlayerRun player = PlayerRun.Start("-batchmode", "-screenshot", shot, "-screenshotdelay", "1", "-storePreview", "-server", server.Address);
        try
        {
            await player.WaitForAsync(l => l == "[AlleTo] DevOptions: offscreen screenshot -> " + shot, poll: null);
            await player.WaitForAsync(l => l == "Text " + Store + "Skin_indian/Price: 500 credits  /  $5.00");
            Assert.Contains("Text " + Store + "Header/Title: SKIN STORE", player.Lines);
            Assert.Contains("Text " + Store + "Skin_african/Price: EQUIPPED", player.Lines);
            Assert.Contains("Text " + Store + "SignIn: Sign in from the main menu to buy credits and skins.", player.Lines);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
        }
        finally { File.Delete(shot); }
    }

    // Jobs 8 and 9: the signed-in store lists the wallet and each skin as EQUIPPED, EQUIP or its price;
    // equipping an owned skin saves it, and the next hello carries it.
    [Fact]
    public async Task StoreListsSkinsAndEquippingOneSendsItInTheHello()
    {
        await using GameServer server = await GameServer.StartAsync(accounts: true, https: true, httpsPort: 0);
        using var proxy = new HostsProxy(server.HttpsPort);
        string session = await AccountAsync(server, "ada@example.com");
        server.GiveCredits("ada@example.com", 700);
        await StoreClient.Request<StoreState>(server.Address, session, "purchase", new { skin = "indian" }, None);
        await using PlayerRun player = await OpenStoreAsync(server, proxy, "ada@example.com");
        Assert.Contains("Text " + Store + "Wallet: 200 credits   |   100 credits = $1 USD   |   Cosmetic models only", player.Lines);
        Assert.Contains("Text " + Store + "Skin_african/Price: EQUIPPED", player.Lines);
        Assert.Contains("Text " + Store + "Skin_indian/Price: EQUIP", player.Lines);
        Assert.Contains("Text " + Store + "Skin_mexican/Price: 500 credits  /  $5.00", player.Lines);
        await player.SendAsync("click Skin_indian");
        await StatusAsync(player, "Indian equipped.");
        await player.SendAsync("click Header/Close", "click Buttons/Play");
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("hello {") && l.Contains("\"appearance\":\"indian\""));
    }

    // Job 10: a guest is told to sign in; a signed-in buyer confirms with a second click, and a skin beyond the
    // wallet is refused with the shortfall.
    [Fact]
    public async Task BuyingASkinNeedsASignInEnoughCreditsAndASecondClick()
    {
        await using (GameServer open = await GameServer.StartAsync(https: true, httpsPort: 0))
        using (var openProxy = new HostsProxy(open.HttpsPort))
        await using (PlayerRun guest = await OpenStoreAsync(open, openProxy))
        {
            await guest.SendAsync("click Skin_indian");
            await StatusAsync(guest, "Sign in to purchase skins.");
        }
        await using GameServer server = await GameServer.StartAsync(accounts: true, https: true, httpsPort: 0);
        using var proxy = new HostsProxy(server.HttpsPort);
        await AccountAsync(server, "ada@example.com");
        server.GiveCredits("ada@example.com", 600);
        await using PlayerRun player = await OpenStoreAsync(server, proxy, "ada@example.com");
        await player.SendAsync("click Skin_indian");
        await StatusAsync(player, "Click the same skin again to confirm spending 500 credits.");
        await player.SendAsync("click Skin_indian");
        await StatusAsync(player, "Indian purchased and equipped.");
        await player.WaitForAsync(l => l == "Text " + Store + "Wallet: 100 credits   |   100 credits = $1 USD   |   Cosmetic models only");
        await player.SendAsync("click Skin_mexican");
        await StatusAsync(player, "You need 400 more credits for Mexican.");
    }

    // Job 11: an exact amount out of range is refused; a bundle's checkout stays unpaid and its address opens;
    // once that checkout has expired (410) the store says so, and the next click starts a new one.
    [Fact]
    public async Task BuyingCreditsChecksTheAmountAndOpensTheCheckoutAgainAfterExpiry()
    {
        await using GameServer server = await GameServer.StartAsync(accounts: true, https: true, httpsPort: 0);
        using var proxy = new HostsProxy(server.HttpsPort);
        await AccountAsync(server, "ada@example.com");
        await using PlayerRun player = await OpenStoreAsync(server, proxy, "ada@example.com");
        int Opened() => player.Lines.Count(l => l.StartsWith("OpenURL https://checkout.stripe.com/c/pay/", StringComparison.Ordinal));
        await player.SendAsync("click ToggleStore", "type ExactCredits 20", "click ExactCheckout");
        await StatusAsync(player, "Enter 50–100,000 whole credits.");
        await player.SendAsync("click Bundle1000");
        await StatusAsync(player, "Checkout opened in your browser. Return here after payment and refresh your balance.");
        Assert.Equal(1, Opened());
        server.ExpireCheckouts();
        await player.SendAsync("click Bundle1000");
        await StatusAsync(player, "Checkout expired. Click checkout again to start a new purchase.");
        await player.SendAsync("click Bundle1000");
        await player.WaitForAsync(_ => Opened() == 2);
        Assert.DoesNotContain(player.Lines, l => l.StartsWith("Text " + Store + "Wallet: ") && !l.Contains(": 0 credits"));
    }
}
