using System;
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
using Newtonsoft.Json;
using Xunit;

namespace AlleTo.Tests;

// The menu and account jobs (UI/MainMenu.cs) through the Player. The menu's account service is the fixed
// https://game.example: unreachable, the menu offers a retry; otherwise the Player is given a CONNECT proxy on
// loopback (HTTPS_PROXY) that tunnels it to the server stand-in's https port, whose certificate it trusts.
public class MenuJobTests
{
    const string Card = "Text AlleToMainMenu/Card/", Password = "correct horse battery";

    static Task<GameServer> ServiceAsync(bool accounts) => GameServer.StartAsync(accounts: accounts, https: true, httpsPort: 0);

    static async Task RegisterAsync(GameServer server, string username = null)
    {
        await AccountClient.RequestEmailAsync(server.Address, "register", "ada@example.com", Password, CancellationToken.None);
        if (username == null) return;
        string session = await AccountClient.LoginAsync(server.Address, "ada@example.com", Password, CancellationToken.None);
        await AccountClient.UsernameAsync(server.Address, session, username, CancellationToken.None);
    }

    // Each `type` ends with Enter, which submits the form.
    static async Task SignInAsync(PlayerRun player)
    {
        await player.WaitForAsync(l => l == Card + "Heading: Sign in to AlleTo");
        await player.SendAsync("type Card/Email ada@example.com", "type Card/Password " + Password);
    }

    // Jobs 1 and 7: the menu shows, its account check fails here and it offers a
    // retry; its Quit button ends the program. (The retry form has no field for Tab to move to.)
    [Fact]
    public async Task StartShowsTheMenuWithRetryAndQuitEndsTheProgram()
    {
        await using PlayerRun player = PlayerRun.Start("-batchmode");
        await player.WaitForAsync(l => l == Card + "Status: Could not reach AlleTo. Check your connection and try again.");
        Assert.Contains(Card + "Heading: Welcome to AlleTo", player.Lines);
        Assert.Contains("Button AlleToMainMenu/Card/Buttons/Play: Retry", player.Lines);
        await player.SendAsync("click Card/Buttons/Quit");
        Assert.True(player.Process.WaitForExit(20000), "Quit did not end the program");
        Assert.Equal(0, player.Process.ExitCode);
    }

    // Job 7: Tab moves to the next field of the form and Shift+Tab back, wrapping round.
    [Fact]
    public async Task TabAndShiftTabMoveBetweenTheFields()
    {
        await using GameServer server = await ServiceAsync(true);
        using var tunnel = new HostsProxy(server.HttpsPort);
        await using PlayerRun player = PlayerRun.Start(tunnel.Env(server), "-batchmode");
        await player.WaitForAsync(l => l == Card + "Heading: Sign in to AlleTo");
        await player.SendAsync("click Card/CreateAccount");
        async Task Selected(string field) => await player.WaitForAsync(_ =>
            player.Lines.LastOrDefault(l => l.StartsWith("Selected ")) == "Selected AlleToMainMenu/Card/" + field);
        foreach (string field in new[] { "Email", "Password", "ConfirmPassword", "Email" })
        {
            await player.SendAsync("key Tab");
            await Selected(field);
        }
        await player.SendAsync("hold LeftShift", "key Tab", "release LeftShift");
        await Selected("ConfirmPassword");
    }

    // Job 2 (and job 1's guest form): Play with no name joins the world as "Wanderer".
    [Fact]
    public async Task GuestPlayWithNoNameJoinsAsWanderer()
    {
        await using GameServer server = await ServiceAsync(false);
        using var tunnel = new HostsProxy(server.HttpsPort);
        await using PlayerRun player = PlayerRun.Start(tunnel.Env(server), "-batchmode");
        await player.WaitForAsync(l => l.StartsWith(Card + "AccountHint: Accounts aren't available yet."));
        await player.SendAsync("click Card/Buttons/Play");
        await player.WaitForAsync(l => l.EndsWith("Welcome, Wanderer. You are on the Calabrian shore, looking at Sicily."));
        Assert.Contains(server.Log, l => l.StartsWith("hello {") && l.Contains("\"name\":\"Wanderer\""));
    }

    // Job 2's name rule (GameSession.SanitizeName, on Bootstrap's play path): a long name is cut to 16.
    [Fact]
    public async Task PlayNameIsCutTo16InTheHello()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = PlayerRun.Start("-batchmode", "-autoplay", "-name", " Bartholomew Longfellow", "-server", server.Address);
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("hello {") && l.Contains("\"name\":\"Bartholomew Long\""));
    }

    // Jobs 3 and 5 (and job 1's sign-in form): the form's checks, the service's refusal, then the username form,
    // which refuses a blank name; the chosen name is welcomed back and plays with the account session.
    [Fact]
    public async Task SignInChooseUsernameAndPlay()
    {
        await using GameServer server = await ServiceAsync(true);
        using var tunnel = new HostsProxy(server.HttpsPort);
        await RegisterAsync(server);
        await using PlayerRun player = PlayerRun.Start(tunnel.Env(server), "-batchmode");
        await player.WaitForAsync(l => l == Card + "Heading: Sign in to AlleTo");
        await player.SendAsync("type Card/Email ada");
        await player.WaitForAsync(l => l == Card + "Status: Enter a valid email address.");
        await player.SendAsync("type Card/Email ada@example.com");
        await player.WaitForAsync(l => l == Card + "Status: Enter a password of 12–128 characters.");
        await player.SendAsync("type Card/Password wrong password!");
        await player.WaitForAsync(l => l == Card + "Status: Wrong email or password.");
        await player.SendAsync("type Card/Password " + Password);
        await player.WaitForAsync(l => l == Card + "Heading: Choose your permanent username");
        await player.SendAsync("click Card/Buttons/Play");
        await player.WaitForAsync(l => l == Card + "Status: Choose a username. It cannot be changed later.");
        await player.SendAsync("type Card/Name Ada");
        await player.WaitForAsync(l => l == Card + "Heading: Welcome back, Ada");
        await player.SendAsync("click Card/Buttons/Play");
        await player.WaitForAsync(l => l.EndsWith("Welcome, Ada. You are on the Calabrian shore, looking at Sicily."));
        Assert.Contains(server.Log, l => l.StartsWith("hello {") && l.Contains("\"session\":\""));
    }

    // Job 4: create account (passwords must match), forgot password and resend verification each show the
    // service's message on the sign-in form.
    [Fact]
    public async Task CreateAccountForgotAndResendShowTheServicesMessages()
    {
        await using GameServer server = await ServiceAsync(true);
        using var tunnel = new HostsProxy(server.HttpsPort);
        await using PlayerRun player = PlayerRun.Start(tunnel.Env(server), "-batchmode");
        await player.WaitForAsync(l => l == Card + "Heading: Sign in to AlleTo");
        await player.SendAsync("click Card/CreateAccount", "type Card/Email ada@example.com", "type Card/Password " + Password);
        await player.WaitForAsync(l => l == Card + "Status: Passwords don't match.");
        await player.SendAsync("type Card/ConfirmPassword " + Password);
        await player.WaitForAsync(l => l == Card + "Status: Account created. It is ready: you can sign in now. Open the verification link, then return here to sign in.");
        await player.SendAsync("click Card/ForgotPassword", "type Card/Email ada@example.com");
        await player.WaitForAsync(l => l == Card + "Status: If an account exists for this email, a reset link has been sent. Open the reset link, then return here to sign in.");
        await player.SendAsync("click Card/ResendVerification", "type Card/Email ada@example.com", "type Card/Password " + Password);
        await player.WaitForAsync(l => l == Card + "Status: If this account needs verifying, a new link has been sent. Open the verification link, then return here to sign in.");
        Assert.NotNull(await AccountClient.LoginAsync(server.Address, "ada@example.com", Password, CancellationToken.None));
    }

    // Job 6: signing in saves the session on this PC; Sign out returns to the sign-in form, drops the saved
    // session and ends it at the service.
    [Fact]
    public async Task SignOutReturnsToSignInAndEndsTheSession()
    {
        await using GameServer server = await ServiceAsync(true);
        using var tunnel = new HostsProxy(server.HttpsPort);
        await RegisterAsync(server, "Ada");
        await using PlayerRun player = PlayerRun.Start(tunnel.Env(server), "-batchmode");
        await SignInAsync(player);
        await player.WaitForAsync(l => l == Card + "Heading: Welcome back, Ada");
        string saved = Path.Combine(player.Data, "AlleTo", "account-sessions.json");
        string session = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(saved)).Values.Single();
        int shown = player.Lines.Count;
        await player.SendAsync("click Card/SignOut");
        await player.WaitForAsync(l => l == Card + "Heading: Sign in to AlleTo" && player.Lines.LastIndexOf(l) >= shown);
        Assert.Equal("{}", File.ReadAllText(saved));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => AccountClient.UsernameAsync(server.Address, session, null, CancellationToken.None));
    }

    // Job 6: this PC's old (guest) character, saved as a world token, is offered on the sign-in form; claimed,
    // the signed-in hello carries its token.
    [Fact]
    public async Task ClaimingTheOldCharacterSendsItsToken()
    {
        await using GameServer before = await ServiceAsync(false), now = await ServiceAsync(true);
        using var guest = new HostsProxy(before.HttpsPort);
        await using PlayerRun old = PlayerRun.Start(guest.Env(before), "-batchmode");
        await old.WaitForAsync(l => l.StartsWith(Card + "AccountHint: Accounts aren't available yet."));
        await old.SendAsync("click Card/Buttons/Play");
        await old.WaitForAsync(l => l.Contains("Welcome, Wanderer."));
        await old.QuitAsync();
        using var tunnel = new HostsProxy(now.HttpsPort);
        await RegisterAsync(now, "Ada");
        await using PlayerRun player = PlayerRun.Start(new Dictionary<string, string>(tunnel.Env(now)) { ["ALLETO_DATA"] = old.Data }, "-batchmode");
        await player.WaitForAsync(l => l == "Button AlleToMainMenu/Card/ClaimCharacter: Use this PC's old character: No (click to change)");
        await player.SendAsync("click Card/ClaimCharacter");
        await SignInAsync(player);
        await player.WaitForAsync(l => l == Card + "Heading: Welcome back, Ada");
        await player.SendAsync("click Card/Buttons/Play");
        await PlayerRun.WaitForLogAsync(now, l => l.StartsWith("hello {") && l.Contains("\"token\":\""));
    }

    // Where the service requires accounts, playing without a sign-in is refused (close 4003) and the menu says so.
    [Fact]
    public async Task PlayWithoutSignInIsRefusedWhereAccountsAreRequired()
    {
        await using GameServer server = await GameServer.StartAsync(accounts: true);
        await using PlayerRun player = PlayerRun.Start("-batchmode", "-autoplay", "-server", server.Address);
        await player.WaitForAsync(l => l == Card + "Status: Sign in again. Your account session expired or this character belongs to another account.");
        Assert.DoesNotContain(server.Log, l => l.StartsWith("hello {") && l.Contains("session"));
    }
}
