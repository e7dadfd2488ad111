using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlleTo.Tests;

// The player's own jobs in the world (JOBS.md 15-18, 25-28): join errors, leaving and reconnecting, moving, looking,
// the inventory and hotbar, eating, moving items and dropping them; the Player as a child process against the server
// stand-in on a free loopback port.
public class PlayerJobTests
{
    // The messages of one type the server received, as JSON.
    static List<JObject> Received(GameServer server, string type) =>
        server.Log.Where(l => l.StartsWith(type + " {")).Select(l => JObject.Parse(l.Substring(type.Length + 1))).ToList();

    /// <summary>
    /// Polls with screen until the main menu card's status text equals the given text exactly; any
    /// other wording runs into WaitForAsync's 60-second limit.
    /// </summary>
    static Task<string> MenuStatus(PlayerRun player, string text) =>
        player.WaitForAsync(l => l == "Text AlleToMainMenu/Card/Status: " + text);

    [Fact]
    public async Task JoinErrorsShowOnTheMenu()
    {
        // Port 0 lets the system pick a free port, and stopping the listener at once leaves an
        // address where nothing listens, so connecting there is refused rather than hanging.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string closed = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The ftp scheme fails the address check before any connection is tried, while the closed
        // port fails only on connecting; both Players run at once and each status is awaited in
        // turn.
        await using PlayerRun badAddress = PlayerRun.Start("-batchmode", "-autoplay", "-server", "ftp://127.0.0.1");
        await using PlayerRun unreachable = PlayerRun.Start("-batchmode", "-autoplay", "-server", closed);
        await MenuStatus(badAddress, "Bad server address: Unsupported scheme 'ftp' (use http:// or https://)");
        await MenuStatus(unreachable, "Couldn't reach the game server at " + closed + ". Is it running? (Connection refused)");
    }

    [Fact]
    public async Task ServerCloseCodesEndTheSessionWithTheirMessage()
    {
        await using GameServer accounts = await GameServer.StartAsync(accounts: true);
        await using GameServer newer = await GameServer.StartAsync();
        // Set before the Player connects; the expected status still names protocol 12, the number
        // the client sends in its hello.
        newer.ProtocolVersion = 13;
        await using GameServer shared = await GameServer.StartAsync();
        await using PlayerRun unsigned = PlayerRun.Start("-batchmode", "-autoplay", "-name", "Ada", "-server", accounts.Address);
        await using PlayerRun outdated = PlayerRun.Start("-batchmode", "-autoplay", "-name", "Ada", "-server", newer.Address);
        await using PlayerRun first = await PlayerRun.JoinAsync(shared);
        // The second join under the same name takes the session over: only the first Player may
        // show the close message.
        await using PlayerRun second = await PlayerRun.JoinAsync(shared);
        await MenuStatus(first, "Logged in from another window or device.");
        await MenuStatus(unsigned, "Sign in again. Your account session expired or this character belongs to another account.");
        await MenuStatus(outdated, "This game version doesn't match the server (protocol 12). Please update.");
        Assert.DoesNotContain(second.Lines, l => l.Contains("Logged in from another window"));
    }

    [Fact]
    public async Task DisconnectFromThePauseMenuReturnsToTheMenu()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Escape opens the pause menu, whose Disconnect button is then clicked.
        await player.SendAsync("key Escape", "click AlleToPauseMenu/Card/Disconnect");
        await MenuStatus(player, "Disconnected.");
        // poll is null, so the wait only reads the lines printed after this single screen command;
        // the Play button's line shows the main menu is drawn.
        await player.SendAsync("wait 2", "screen");
        await player.WaitForAsync(l => l.StartsWith("Button AlleToMainMenu/Card/Buttons/Play"), poll: null);
        // No screen dump at any point may show the HUD's status text.
        Assert.DoesNotContain(player.Lines, l => l.StartsWith("Text AlleToHud/Status"));
        // Exactly one hello: leaving through the menu does not start a reconnect.
        Assert.Single(Received(server, "hello"));
    }

    [Fact]
    public async Task DroppedConnectionCountsDownAndReconnects()
    {
        // Not under await using, because the test disposes it midway to drop the connection.
        GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        string address = server.Address;
        await server.DisposeAsync();
        // The countdown's number of seconds can be anything; only the wording and the trailing
        // ellipsis are matched.
        await player.WaitForAsync(l => l.Contains("Connection lost. Reconnecting in ") && l.EndsWith("s…"));
        await using GameServer back = await GameServer.StartAsync(address);
        await PlayerRun.WaitForLogAsync(back, l => l.StartsWith("hello {") && l.Contains("\"name\":\"Ada\""));
        await PlayerRun.WaitForLogAsync(back, l => l.StartsWith("state {"));
    }

    [Fact]
    public async Task MovementKeysSendGaitsAndStances()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // The script walks forward, adds Shift, holds RightArrow, taps Space and then holds it,
        // and finally presses C and X; each wait gives the client frames in which to send states.
        await player.SendAsync("hold W", "wait 1", "hold LeftShift", "wait 1", "release W", "release LeftShift", "hold RightArrow", "wait 0.5",
            "release RightArrow", "wait 0.5", "key Space", "wait 1", "hold Space", "wait 2", "release Space", "wait 0.5", "key C", "wait 0.5", "key X", "wait 0.5");
        // Prone is the last stance expected, so once it is logged the whole script has been
        // played.
        await PlayerRun.WaitForLogAsync(server, l => l.Contains("\"stance\":\"prone\""));
        List<JObject> states = Received(server, "state");
        string[] anims = states.Select(s => (string)s["anim"]).Distinct().ToArray();
        // Intersect keeps the order of the first sequence, so idle, walk, run and jump must first
        // appear in that order; other anim values are ignored.
        Assert.Equal(new[] { "idle", "walk", "run", "jump" }, anims.Intersect(new[] { "idle", "walk", "run", "jump" }));
        // Forward is negative z: one state past z -5 with x more than 1 from zero shows that the
        // player travelled both forward and sideways.
        Assert.Contains(states, s => (float)s["z"] < -5 && Math.Abs((float)s["x"]) > 1);
        // The stance goes only with the first state and with a change, so the non-null stances
        // list each change exactly once.
        Assert.Equal(new[] { "stand", "crouch", "prone" }, states.Select(s => (string)s["stance"]).Where(s => s != null));
        // Standing still from the first jump on, a tap and a held Space each rise once.
        float[] y = states.SkipWhile(s => (string)s["anim"] != "jump").Select(s => (float)s["y"]).ToArray();
        // Counts rising edges, where a rise only counts if the step before was not a rise. For
        // heights 0,0,1,2,1,0,1,0 the counted rises are at i=2 and i=6, giving 2, so a climb
        // spread over several states counts once.
        Assert.Equal(2, Enumerable.Range(1, y.Length - 1).Count(i => y[i] > y[i - 1] && (i == 1 || y[i - 1] <= y[i - 2])));
    }

    [Fact]
    public async Task SwimmingAndDivingShowInStates()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Running forward leads out into the water until a state reports the swim anim.
        await player.SendAsync("hold W", "hold LeftShift");
        await PlayerRun.WaitForLogAsync(server, l => l.Contains("\"anim\":\"swim\""));
        // Out where the sea is deeper, C dives.
        await player.SendAsync("wait 3", "release W", "release LeftShift", "hold C", "wait 1.5", "release C");
        // Substring(6) drops the "state " prefix before parsing; the dive shows as a swimming
        // state below y -3.
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("state {") && l.Contains("\"swim\"") && (float)JObject.Parse(l.Substring(6))["y"] < -3f);
    }

    [Fact]
    public async Task LookAndViewKeysMoveTheCameraRay()
    {
        // Where a fishing cast lands is where the camera's ray meets the sea: it moves with the camera.
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Four casts are made: in the default view, after V, after K with the pitch lowered by 20,
        // and after turning right by 71.4; the asserts below tie each cast to its view.
        await player.SendAsync("key Alpha9", "mouse 0 click", "key V", "mouse 0 click", "key K", "look 0 -20", "mouse 0 click", "look 71.4 0", "mouse 0 click");
        // The predicate ignores its line and rereads the log, so the wait ends once four casts
        // have arrived.
        await PlayerRun.WaitForLogAsync(server, l => Received(server, "castFishing").Count == 4);
        List<JObject> casts = Received(server, "castFishing");
        // Alpha9 gives slot index 8: the keys count from one, the slots from zero.
        Assert.All(casts, c => Assert.Equal(8, (int)c["slot"]));
        Assert.Equal(0.45, (double)casts[0]["x"], 2);     // over the right shoulder, far out at the horizon's pitch
        Assert.True((double)casts[0]["z"] < -30);
        Assert.Equal(0, (double)casts[1]["x"], 2);        // first person: from the eye
        Assert.Equal(0.45, (double)casts[2]["x"], 2);     // third person again, looking down: close by
        Assert.InRange((double)casts[2]["z"], -10, -3);
        Assert.True((double)casts[3]["x"] > 5 && Math.Abs((double)casts[3]["z"]) < 1);  // turned a quarter to the right
    }

    [Fact]
    public async Task InventoryKeyOpensAndClosesAndHotbarSelects()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        const string title = "Text AlleToGameUi/AlleToGameUi/Inventory/Backpack/Title: INVENTORY";
        await player.SendAsync("key I");
        await player.WaitForAsync(l => l == title);
        await player.SendAsync("key I", "wait 0.2", "key Alpha3", "key Alpha3", "key Alpha0", "click Hotbar/Slot4");
        await PlayerRun.WaitForLogAsync(server, l => Received(server, "selectSlot").Count == 4);
        Assert.Equal(new[] { 2, -1, 9, 4 }, Received(server, "selectSlot").Select(m => (int)m["slot"]));
        // Only lines printed after this point are checked, so the title must be missing from the
        // screen dump that follows the close.
        int shown = player.Lines.Count;
        await player.SendAsync("screen", "wait 0.2", "key Alpha1");
        // The fifth selectSlot shows that Alpha1, sent after screen, has been handled.
        await PlayerRun.WaitForLogAsync(server, l => Received(server, "selectSlot").Count == 5);
        Assert.DoesNotContain(player.Lines.Skip(shown), l => l == title);
    }

    [Fact]
    public async Task NumberKeyOnFoodEats()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // The starter slots plus five cooked meat are pushed as the server's inventory; the
        // awaited count shows the meat sits in Slot1, which is index 1.
        List<ItemStack> slots = Items.StarterSlots();
        Items.AddItem(slots, "cooked_meat", 5);
        await server.SendAsync(new InventoryMsg { t = "inventory", slots = slots, selected = 0 });
        await player.WaitForAsync(l => l == "Text AlleToGameUi/AlleToGameUi/Hotbar/Slot1/Count: 5");
        // The number key on food, then Alt + right-click on it in the open inventory.
        await player.SendAsync("key Alpha2", "key Alpha3", "key I", "wait 0.2", "hold LeftAlt", "rightclick Hotbar/Slot1", "release LeftAlt");
        await PlayerRun.WaitForLogAsync(server, l => Received(server, "eat").Count == 2);
        Assert.Equal(new[] { 1, 1 }, Received(server, "eat").Select(m => (int)m["slot"]));
        Assert.Equal(2, (int)Assert.Single(Received(server, "selectSlot"))["slot"]);
    }

    [Fact]
    public async Task DropKeyDropsTheHeldItemButNotTheHatchet()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // With the selection the Player starts with, O is refused locally; the single dropItem
        // asserted below shows nothing was sent for that refusal.
        await player.SendAsync("key O");
        await player.WaitForAsync(l => l.EndsWith(": Hatchet can't be dropped"));
        await player.SendAsync("key Alpha2", "key O");
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("dropItem {"));
        Assert.Equal(1, (int)Assert.Single(Received(server, "dropItem"))["slot"]);
        // A drop the server refuses lingers as the HUD's notice banner.
        await server.SendAsync(new ActionFailedMsg { t = "actionFailed", action = "dropItem", reason = "You can't drop that here" });
        await player.WaitForAsync(l => l.StartsWith("Text AlleToHud/") && l.EndsWith(": You can't drop that here"));
    }

    [Fact]
    public async Task ShiftClickMovesAStackIntoTheOpenContainer()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Turn to the campfire north of the spawn, step left into its line and creep up to it.
        await player.SendAsync("look 142.8 -15", "key C", "hold A", "wait 0.5", "release A", "hold W");
        // W is released only once the interact prompt is printed, which marks the campfire as
        // reachable.
        await player.WaitForAsync(l => l.EndsWith("F: open Campfire"));
        await player.SendAsync("release W", "key F");
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("openContainer {"));
        await player.SendAsync("wait 0.5", "hold LeftShift", "click Inventory/Backpack/Slot15", "release LeftShift");
        // Substring(9) drops the "transfer " prefix before parsing.
        JObject transfer = JObject.Parse((await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("transfer {"))).Substring(9));
        Assert.Equal("quick", (string)transfer["mode"]);
        Assert.Equal(15, (int)transfer["from"]["slot"]);
        Assert.Equal("deployable_2", (string)transfer["to"]["container"]);
    }

    [Fact]
    public async Task DraggingMovesEquipsAndRefusesItems()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Dragging 25 to 40 and 21 to 3 is sent as moveItem, while dragging 0 to 40 is refused
        // locally with the head-armour message and never reaches the server.
        await player.SendAsync("key I", "wait 0.2", "drag Backpack/Slot25 Equipment/Slot40", "drag Backpack/Slot21 Backpack/Slot3", "drag Backpack/Slot0 Equipment/Slot40");
        await player.WaitForAsync(l => l.EndsWith(": Only head armour fits there"));
        // The stack gestures: a right-click arms half the berries and one on an empty slot places one, a double-click
        // collects, an Alt-drag over two slots distributes.
        await player.SendAsync("rightclick Backpack/Slot22", "rightclick Backpack/Slot30", "doubleclick Backpack/Slot23",
            "hold LeftAlt", "drag Backpack/Slot24 Backpack/Slot31 Backpack/Slot32", "release LeftAlt");
        await player.WaitForAsync(l => l.EndsWith(": Half stack selected: 5. Right-click places one; drag places the half."));
        // Alpha4 is index 3, where the second drag moved a stack; the single eat from slot 3 ends
        // the wait.
        await player.SendAsync("key I", "wait 0.2", "key Alpha4");
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("eat {"));
        Assert.Equal(new[] { (25, 40), (21, 3) }, Received(server, "moveItem").Select(m => ((int)m["from"], (int)m["to"])));
        Assert.Equal(3, (int)Assert.Single(Received(server, "eat"))["slot"]);
        // The transfers are compared as exact JSON, so field order and left-out fields matter:
        // quantity carries count 1, collect names its own slot and has no count, and distribute
        // lists its targets with count 0.
        Assert.Equal(new[]
        {
            "{\"from\":{\"slot\":22},\"to\":{\"slot\":30},\"mode\":\"quantity\",\"count\":1,\"t\":\"transfer\"}",
            "{\"from\":{\"slot\":23},\"to\":{\"slot\":23},\"mode\":\"collect\",\"t\":\"transfer\"}",
            "{\"from\":{\"slot\":24},\"to\":{\"slot\":32},\"mode\":\"distribute\",\"count\":0,\"targets\":[{\"slot\":31},{\"slot\":32}],\"t\":\"transfer\"}",
        }, server.Log.Where(l => l.StartsWith("transfer {")).Select(l => l.Substring(9)));
    }
}
