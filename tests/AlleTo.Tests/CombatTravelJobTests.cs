/*
 * Runs the Player as a child process through PlayerRun and drives it with text commands (keys,
 * mouse, look, wait, screen). The server is a GameServer, which logs each client message as "type
 * {json}" and whose Scene and SendAsync set what the world holds. The tests wait on those log
 * lines, or on UI lines of the form "path: text" that the Player prints, with the helpers Sent,
 * Shown and ScreenAsync. JsonField, Lat and Lon then read numbers from the matched lines. Every
 * test starts its own server and player, and `await using` disposes both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.Stubs;
using Xunit;

namespace AlleTo.Tests;

// Combat, death, fishing, rafts, chat, voice and the screens over the world (JOBS.md 37-49), each through the
// Player as a child process against the server stand-in. The player spawns at the origin facing -z; the hotbar
// holds hatchet (selected), pickaxe, knife, spear, bow, foundation, box, raft, fishing rod, waterskin.
public class CombatTravelJobTests
{
    /// <summary>
    /// Milliseconds since the Unix epoch, used for the absolute deadlines in respawnAt and
    /// expiresAt.
    /// </summary>
    static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Matching on "t {" means a name that only starts a longer one does not count: "hit" matches
    /// neither "hitCreature {" nor "hitPlayer {". The optional filter then narrows the match by the
    /// line's contents.
    /// </summary>
    static Task<string> Sent(GameServer server, string t, Func<string, bool> also = null) =>
        PlayerRun.WaitForLogAsync(server, l => l.StartsWith(t + " {") && (also == null || also(l)));

    /// <summary>
    /// Matches any UI line whose path ends with `path`, and whose text ends with `text`.
    /// </summary>
    static Task<string> Shown(PlayerRun player, string path, string text) =>
        player.WaitForAsync(l => l.Contains(path + ": ") && l.EndsWith(text));

    // The lines of a `screen` dump asked for once `seconds` of frames (and any screens still queued) have run.
    static async Task<List<string>> ScreenAsync(PlayerRun player, double seconds = 0.3)
    {
        // "wait" lets the Player run that many seconds of frames, and the delay here adds 0.2 s of
        // slack on the test side.
        await player.SendAsync("wait " + seconds);
        await Task.Delay(TimeSpan.FromSeconds(seconds + 0.2));
        // Lines printed before the dump request are skipped, so only the dump's output is
        // returned.
        int from = player.Lines.Count;
        await player.SendAsync("screen");
        // Polls every 100 ms for up to about 10 s until the HUD's location title line appears. It
        // then waits another 300 ms for the lines printed after it.
        for (int i = 0; i < 100 && !player.Lines.Skip(from).Any(l => l.Contains("AlleToHud/Location/Title")); i++) await Task.Delay(100);
        await Task.Delay(300);
        return player.Lines.Skip(from).ToList();
    }

    [Fact]
    public async Task MeleeHitsACreatureThenAPlayerInReach()
    {
        await using GameServer server = await GameServer.StartAsync();
        // The boar stands 1.5 m in front of the spawn, because the player faces -z. The scene is
        // set before the join, so the player sees the boar from the start.
        server.Scene.creatures = new List<CreatureState> { new CreatureState { id = "boar_1", species = "boar", anim = "idle", x = 0, y = 3, z = -1.5f, hp = 60 } };
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await Shown(player, "Hint/Text", "Click: hit wild boar");
        await player.SendAsync("mouse 0 click");
        await Sent(server, "hitCreature", l => l.Contains("\"id\":\"boar_1\""));
        // Another player joins at the spawn, where Ada stands: players come before creatures.
        using var bob = new ClientWebSocket();
        // Substring(4) drops the leading "http" of the address, so "ws" plus the rest gives the
        // WebSocket URL of the same server.
        await bob.ConnectAsync(new Uri("ws" + server.Address.Substring(4) + GameConfig.WsPath), default);
        // A raw hello joins a second player named Bob. The server then gives Bob the id "p2",
        // which the hitPlayer check below expects.
        await bob.SendAsync(Encoding.UTF8.GetBytes("{\"t\":\"hello\",\"protocol\":12,\"name\":\"Bob\"}"), WebSocketMessageType.Text, true, default);
        await Shown(player, "Hint/Text", "Click: attack Bob");
        await player.SendAsync("mouse 0 click");
        await Sent(server, "hitPlayer", l => l.Contains("\"id\":\"p2\""));
    }

    [Fact]
    public async Task SpearThrowsOnRightMouseRelease()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Alpha4 selects the fourth hotbar slot (the spear, index 3). The right button is held for
        // 0.6 s before release.
        await player.SendAsync("key Alpha4", "wait 0.2", "mouse 1 down", "wait 0.6", "mouse 1 up");
        string line = await Sent(server, "throw");
        Assert.Contains("\"slot\":3,", line);
        // The 0.6 s hold should charge the throw past half.
        Assert.True(JsonField(line, "charge") > 0.5, line);
    }

    /// <summary>
    /// Parses the JSON that starts at the first '{' and reads one field of it as a number.
    /// </summary>
    static double JsonField(string line, string field) => (double)Newtonsoft.Json.Linq.JObject.Parse(line.Substring(line.IndexOf('{')))[field];

    [Fact]
    public async Task BowCancelsOnATapAndShootsOnAHeldDraw()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // A single click is a tap. It should send drawBow and then cancelBow, not a shot.
        await player.SendAsync("key Alpha5", "wait 0.2", "mouse 0 click");
        await Sent(server, "drawBow", l => l.Contains("\"slot\":4"));
        await Sent(server, "cancelBow");
        await player.SendAsync("mouse 0 down", "wait 0.6", "mouse 0 up");
        await Sent(server, "shootBow", l => l.Contains("\"slot\":4,"));
        // One draw for the tap and one for the held draw. A bow never sends throw.
        Assert.Equal(2, server.Log.Count(l => l.StartsWith("drawBow {")));
        Assert.DoesNotContain(server.Log, l => l.StartsWith("throw {"));
    }

    [Fact]
    public async Task SlingShootsALoadedCrossbowFiresAndABowWithoutArrowsSaysSo()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        List<ItemStack> slots = Items.EmptySlots();
        // Slot 0 holds the sling, slot 1 the crossbow and slot 2 the bow without arrows. The 25
        // stones in slot 10 are the sling's ammunition.
        slots[0] = new ItemStack("sling", 1); slots[1] = new ItemStack("crossbow", 1); slots[2] = new ItemStack("bow", 1); slots[10] = new ItemStack("stone", 25);
        await server.SendAsync(new InventoryMsg { t = "inventory", slots = slots, selected = 0 });
        // Waits until the Player shows the new inventory before pressing anything.
        await Shown(player, "Toast/Text", "Stone");
        await player.SendAsync("mouse 0 down", "wait 0.5", "mouse 0 up");
        await Sent(server, "drawSling", l => l.Contains("\"slot\":0"));
        await Sent(server, "shootSling", l => l.Contains("\"slot\":0,"));
        // The scene's crossbow state marks slot 1 as already loaded, so one click fires it.
        server.Scene.crossbow = new CrossbowState { slot = 1, phase = "loaded" };
        await player.SendAsync("key Alpha2", "wait 0.3", "mouse 0 click");
        await Sent(server, "shootCrossbow", l => l.Contains("\"slot\":1,"));
        await player.SendAsync("key Alpha3", "wait 1", "mouse 0 click"); // once the sling's cooldown is over
        await Shown(player, "Toast/Text", "No arrows");
        Assert.DoesNotContain(server.Log, l => l.StartsWith("drawBow {"));
    }

    [Fact]
    public async Task SwingAtARaftSendsHitVessel()
    {
        await using GameServer server = await GameServer.StartAsync();
        // The raft is 2 m in front of the spawn, inside melee reach.
        server.Scene.vessels = new List<VesselState> { new VesselState { id = "vessel_1", type = "raft", x = 0, y = 3, z = -2, hp = 1000 } };
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Look down from behind the shoulder onto the deck.
        await player.SendAsync("look 0 -30", "wait 0.5", "mouse 0 click");
        await Sent(server, "hitVessel", l => l.Contains("\"id\":\"vessel_1\""));
    }

    [Fact]
    public async Task DiedShowsTheDeathScreenAndRespawnClearsIt()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Respawn is set 3.5 s ahead, so the death screen counts down.
        await server.SendAsync(new DiedMsg { t = "died", killer = "Bob", respawnAt = Now + 3500 });
        await Shown(player, "Death/Title", "You were killed by <color=#ef6b5e>Bob</color>");
        List<string> screen = await ScreenAsync(player);
        // About 0.5 s has passed. The character before the last one is the seconds left, and any
        // digit from 1 to 5 is accepted to allow for slack.
        Assert.Contains(screen, l => l.Contains("Death/Sub: Respawning in ") && "12345".Contains(l[^2]));
        Assert.Contains(screen, l => l.EndsWith("Vitals/Value: 0 / 100"));
        // Respawn restores full health and should remove every Death panel line from the next
        // dump.
        await server.SendAsync(new RespawnMsg { t = "respawn", x = 0, y = 3, z = 0, hp = 100 });
        screen = await ScreenAsync(player, 0.5);
        Assert.DoesNotContain(screen, l => l.Contains("/Death/"));
        Assert.Contains(screen, l => l.EndsWith("Vitals/Value: 100 / 100"));
    }

    [Fact]
    public async Task FishingRodRefusesALevelAimCastsAtTheWaterAndReels()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Alpha9 selects the fishing rod (slot 8). Looking 20 degrees up gives no water to aim at,
        // so the cast is refused.
        await player.SendAsync("key Alpha9", "look 0 20", "wait 0.2", "mouse 0 click");
        await Shown(player, "Toast/Text", "Aim down at the water");
        await player.SendAsync("look 0 -40", "wait 0.2", "mouse 0 click");
        string cast = await Sent(server, "castFishing", l => l.Contains("\"slot\":8,"));
        // The server answers with a waiting cast at the spot the Player sent, expiring a minute
        // later. The next click then reels instead of casting.
        await server.SendAsync(new FishingMsg { t = "fishing", cast = new FishingCast { x = (float)JsonField(cast, "x"), z = (float)JsonField(cast, "z"), phase = "waiting", expiresAt = Now + 60000 } });
        await player.SendAsync("wait 0.3", "mouse 0 click");
        await Sent(server, "reelFishing");
        // Exactly one cast: the second click reeled, it did not cast again.
        Assert.Single(server.Log, l => l.StartsWith("castFishing {"));
    }

    [Fact]
    public async Task RaftLaunchesFromTheShore()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Walk to the shore holding the raft, clicking as you go: the launch goes once the ghost floats on clear water.
        await player.SendAsync("key Alpha8", "hold LeftShift", "hold W");
        // 25 rounds of a 0.4 s wait and a click give about 10 s of walking and clicking.
        await player.SendAsync(Enumerable.Repeat(new[] { "wait 0.4", "mouse 0 click" }, 25).SelectMany(c => c).ToArray());
        string launch = await Sent(server, "launchVessel", l => l.Contains("\"slot\":7,"));
        // The launch point is more than 30 m out along -z, where the shore lies.
        Assert.True(JsonField(launch, "z") < -30, launch);
    }

    [Fact]
    public async Task RaftBoardsWalksTheDeckTakesTheHelmSailsReleasesAndLeaves()
    {
        await using GameServer server = await GameServer.StartAsync();
        // The raft is 3 m ahead, close enough for the board prompt.
        var raft = new VesselState { id = "vessel_1", type = "raft", x = 0, y = 3, z = -3f, hp = 1000 };
        server.Scene.vessels = new List<VesselState> { raft };
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await Shown(player, "Hint/Text", "E board raft");
        await player.SendAsync("key E");
        await Sent(server, "useVessel", l => l.Contains("\"action\":\"board\""));
        server.Scene.rider = new VesselRider { vesselId = raft.id, x = 1 }; // beside the mast
        await Shown(player, "Hint/Text", "E take helm · Space leave");
        await player.SendAsync("hold W", "wait 0.4", "release W");
        // Walking forward on the deck sends a local z below -0.3.
        await Sent(server, "moveOnVessel", l => JsonField(l, "z") < -0.3);
        await player.SendAsync("key E");
        await Sent(server, "useVessel", l => l.Contains("\"action\":\"helm\""));
        // "p1" is this player's id (Bob got "p2" above), so the raft now counts this player as the
        // pilot.
        raft.pilot = "p1";
        await Shown(player, "Hint/Text", "E release helm · Space leave");
        await player.SendAsync("hold W", "wait 0.4", "release W");
        // W at the helm sends a full sail of 1.
        await Sent(server, "driveVessel", l => JsonField(l, "sail") == 1);
        await player.SendAsync("key E");
        await Sent(server, "useVessel", l => l.Contains("\"action\":\"release\""));
        await player.SendAsync("key Space");
        await Sent(server, "useVessel", l => l.Contains("\"action\":\"leave\""));
    }

    [Fact]
    public async Task ChatTypedInTheHudIsSent()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Return opens the chat. The "type" command then fills Chat/Input, and the text is sent as
        // typed.
        await player.SendAsync("key Return", "wait 0.2", "type Chat/Input typed hello");
        await Sent(server, "chat", l => l.Contains("\"text\":\"typed hello\""));
    }

    [Fact]
    public async Task MicrophoneFromThePauseMenuSendsVoiceWhileBIsHeld()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Escape opens the pause menu, where the Voice and VoiceVolume buttons are clicked.
        await player.SendAsync("key Escape", "wait 0.2", "click Voice", "click VoiceVolume");
        await Shown(player, "Voice", "Voice on · hold B to talk");
        await Shown(player, "VoiceVolume", "Voice volume: 75% (change / mute)");
        await player.SendAsync("wait 0.3");
        // With the microphone on but B not held, no voice message goes out.
        Assert.DoesNotContain(server.Log, l => l.StartsWith("voice {"));
        await player.SendAsync("hold B", "wait 0.5", "release B");
        string voice = await Sent(server, "voice");
        // Substring(6) skips "voice ". The test expects a "data" string of exactly 4268 characters
        // for the 0.5 s hold.
        Assert.Equal(4268, Newtonsoft.Json.Linq.JObject.Parse(voice.Substring(6)).Value<string>("data").Length);
    }

    [Fact]
    public async Task PauseMenuShowsThePlayersOnlineSetsTheTierResumesAndQuits()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await player.SendAsync("key Escape");
        // The Player prints the newline in the roster text as a backslash and "n", hence the
        // escaped "\\n" here.
        await Shown(player, "Roster/Players/Online", "Players online: 1\\nAda");
        await player.SendAsync("slide Audio_effects/Slider 40", "click TierLow");
        await player.WaitForAsync(l => l == "[AlleTo] Graphics: Low (quality level Low)");
        await player.SendAsync("click Resume");
        // After Resume, no pause menu lines are left in the dump.
        Assert.DoesNotContain(await ScreenAsync(player), l => l.Contains("AlleToPauseMenu/"));
        await player.SendAsync("key Escape");
        // Reopening the menu shows the slider still at 40, and the prefs file stores it as 0.4.
        Assert.Contains(await ScreenAsync(player), l => l.EndsWith("Audio_effects/Slider: 40"));
        Assert.Contains("\"colonize.audio.effects\": 0.4", System.IO.File.ReadAllText(System.IO.Path.Combine(player.Data, "playerprefs.json")));
        await player.SendAsync("click Quit");
        // Quit has to end the process within 20 s with exit code 0.
        Assert.True(player.Process.WaitForExit(20000), "the Player did not end");
        Assert.Equal(0, player.Process.ExitCode);
    }

    [Fact]
    public async Task MapShowsLabelsZoomsAndCentresOnMe()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Walk off the map's centre, open it with the mouse on the viewport's centre.
        await player.SendAsync("hold W", "wait 1.5", "release W", "point 960 531", "key M");
        List<string> screen = await ScreenAsync(player, 0.5);
        // At the first zoom, the scale bar reads 500 m to 25 game m.
        Assert.Contains(screen, l => l.EndsWith("Map/Viewport/Labels/Playable: Playable area · 10.12 sq mi"));
        Assert.Contains(screen, l => l.EndsWith("Map/Scale/Text: 500 m  <color=#8a96a3>(25 game m)</color>"));
        // `here` is the latitude the HUD gives for the player's own position.
        double here = Lat(screen.Single(l => l.Contains("Location/LatLon: ")));
        await player.SendAsync("click ZoomOut");
        // One step out doubles the scale, to 1 km and 50 game m.
        await Shown(player, "Map/Scale/Text", "1 km  <color=#8a96a3>(50 game m)</color>");
        // The readout under the pointer: the play area's centre, then (centred on me) where the HUD says I am.
        double before = Lat((await ScreenAsync(player)).Single(l => l.Contains("Map/Cursor: ")));
        await player.SendAsync("click CentreOnMe");
        string centred = (await ScreenAsync(player, 1)).Single(l => l.Contains("Map/Cursor: "));
        double after = Lat(centred);
        // Before centring it must be more than 0.0005 degrees from the player, and after centring
        // within 0.00003.
        Assert.True(Math.Abs(before - here) > 0.0005 && Math.Abs(after - here) < 0.00003, before + " " + after + " " + here);
        // The wheel on the map zooms back in; dragging it 200 px to the right brings the land west of me under the pointer.
        await player.SendAsync("scroll 2 Viewport");
        Assert.Contains(await ScreenAsync(player, 1), l => l.EndsWith("Map/Scale/Text: 500 m  <color=#8a96a3>(25 game m)</color>"));
        await player.SendAsync("pan Viewport 200 0");
        double panned = Lon((await ScreenAsync(player)).Single(l => l.Contains("Map/Cursor: ")));
        // The pan must lower the pointer's longitude by more than 0.005 degrees.
        Assert.True(Lon(centred) - panned > 0.005, Lon(centred) + " " + panned);
        await player.SendAsync("key M");
        // M closes the map, and no Map lines remain in the dump.
        Assert.DoesNotContain(await ScreenAsync(player), l => l.Contains("/Map/"));
    }

    /// <summary>
    /// Lat reads the number between the first ": " and the first '°', and Lon the number between ",
    /// " and the last '°'. Both parse in the invariant culture, so "." is the decimal mark.
    /// </summary>
    static double Lat(string line) => double.Parse(line[(line.IndexOf(": ") + 2)..line.IndexOf('°')], System.Globalization.CultureInfo.InvariantCulture);
    static double Lon(string line) => double.Parse(line[(line.IndexOf(", ") + 2)..line.LastIndexOf('°')], System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public async Task HelpTogglesAndTheHudShowsServerVitalsAndRefusals()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // H opens the help panel. The stats and the refusal below arrive while it is open, and the
        // second H closes it.
        await player.SendAsync("key H");
        await Shown(player, "AlleToHud/Help/Title", "CONTROLS  <color=#8a96a3>(H to close)</color>");
        await server.SendAsync(new StatsMsg { t = "stats", hp = 42, maxHp = 100, food = 55, water = 66, stamina = 150 });
        await server.SendAsync(new ActionFailedMsg { t = "actionFailed", action = "craft", reason = "Requires a furnace nearby" });
        await player.SendAsync("key H");
        List<string> screen = await ScreenAsync(player);
        Assert.DoesNotContain(screen, l => l.Contains("AlleToHud/Help/"));
        // Vitals come from the server's stats message: hp over maxHp, then food and water.
        Assert.Contains(screen, l => l.EndsWith("Vitals/Value: 42 / 100"));
        Assert.Contains(screen, l => l.EndsWith("Vitals/FoodValue: 55"));
        Assert.Contains(screen, l => l.EndsWith("Vitals/WaterValue: 66"));
        Assert.Contains(screen, l => l.EndsWith("Toast/Text: Requires a furnace nearby")); // a refused drop's banner: PlayerJobTests
    }
}
