using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlleTo.Tests;

// The switches for looking at the game (Game/DevOptions.cs, World/WildlifePreview.cs, World/Characters), through
// the Player as a child process against the server stand-in on a free loopback port.
public class DevOptionJobTests : IDisposable
{
    const string Ui = "Text AlleToGameUi/AlleToGameUi/";
    readonly string _shots = Directory.CreateTempSubdirectory("alleto-shot-").FullName;

    public void Dispose() => Directory.Delete(_shots, true);

    string TempPng() => Path.Combine(_shots, "shot.png");

    static JObject Json(string logLine) => JObject.Parse(logLine.Substring(logLine.IndexOf(' ') + 1));

    // Waits for the program to end by itself (and for all it printed); returns its exit code.
    static int Ended(PlayerRun player)
    {
        Assert.True(player.Process.WaitForExit(20000), "the Player did not end by itself");
        player.Process.WaitForExit();
        return player.Process.ExitCode;
    }

    [Fact]
    public async Task ScreenshotWritesSizedPngAndBenchmarkThenQuits()
    {
        await using GameServer server = await GameServer.StartAsync();
        string png = TempPng();
        await using PlayerRun player = PlayerRun.Start("-batchmode", "-autoplay", "-name", "Ada", "-server", server.Address, "-screenshot", png,
            "-screenshotdelay", "2", "-quitafterscreenshot", "-shotwidth", "320", "-shotheight", "200", "-benchmark", "20", "-graphics", "low", "-hidehud");
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("state {"));
        await player.SendAsync("screen");
        Assert.Equal(0, Ended(player));
        byte[] bytes = File.ReadAllBytes(png);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Take(4));
        Assert.Equal(320, BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)));
        Assert.Equal(200, BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
        Assert.Matches(@"^avg [\d.]+ ms .*, 20 frames at 320x200, tier Low$", File.ReadAllText(png + ".bench.txt"));
        Assert.Contains("[AlleTo] DevOptions: offscreen screenshot -> " + png, player.Lines);
        // -hidehud: while in the world, neither the HUD nor the game's panels show.
        Assert.DoesNotContain(player.Lines, l => l.Contains(" AlleToHud/") || l.Contains(" AlleToGameUi/"));
    }

    [Fact]
    public async Task TimeOfDaySetsTheClockAndCraftCategoryOpensItsTab()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server, "-screenshot", TempPng(), "-screenshotdelay", "60",
            "-timeofday", "1.25", "-craftcategory", "armor");
        await player.WaitForAsync(l => l == Ui + "Clock/Time: 06:00");
        // The backpack is open on the armour recipes; the chosen tab is the one not clickable.
        Assert.Contains(Ui + "Inventory/Crafting/Recipes/Viewport/Content/Header_ARMOR/Text: ARMOR", player.Lines);
        Assert.Contains(player.Lines, l => l.StartsWith(Ui + "Inventory/Crafting/Recipes/Viewport/Content/Recipe_leather_cap/Name: "));
        Assert.Contains("Button AlleToGameUi/AlleToGameUi/Inventory/Crafting/Category_tools: TOOLS", player.Lines);
        Assert.DoesNotContain(player.Lines, l => l.StartsWith("Button AlleToGameUi/AlleToGameUi/Inventory/Crafting/Category_armor"));
    }

    [Fact]
    public async Task AutoWalkHeadsAlongCamYawIntoTheSeaAndAutoDiveTakesItDown()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server, "-screenshot", TempPng(), "-screenshotdelay", "60",
            "-autowalk", "12", "-autodive", "16", "-camyaw", "90", "-campitch", "30");
        // The walk ends some 43 m out, in the sea. Swimming ahead while looking up lifts the swimmer to the surface (about
        // -1.3 there); only the dive takes it down to the seabed (below -2.2 from 40 m out).
        JObject dived = Json(await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("state {") && l.Contains("\"anim\":\"swim\"") && (float)Json(l)["y"] < -2.2f, 25));
        JObject first = Json(server.Log.First(l => l.StartsWith("state {")));
        Assert.Equal(Math.PI / 2, (double)first["yaw"], 3);
        Assert.True((float)dived["x"] < -37f && Math.Abs((float)dived["z"]) < 0.1f, dived.ToString());
    }

    [Fact]
    public async Task CamPitchAndFirstPersonAimTheFishingCast()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server, "-campitch", "-40", "-firstperson");
        await player.SendAsync("key Alpha9", "wait 0.3", "mouse 0 click");
        // From the eye (not 0.45 m right of it, over the shoulder), 40 degrees down: the line lands about 5.5 m ahead
        // (at the starting pitch it flies out to about 38 m).
        JObject cast = Json(await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("castFishing {")));
        Assert.Equal(0f, (float)cast["x"], 2);
        Assert.InRange((float)cast["z"], -7f, -4f);
    }

    [Fact]
    public async Task AutoRaftBoardsTakesTheHelmAndSailsUnattended()
    {
        await using GameServer server = await GameServer.StartAsync();
        var raft = new VesselState { id = "vessel_1", type = "raft", x = 0, y = 3, z = -3f, hp = 1000 };
        server.Scene.vessels = new List<VesselState> { raft };
        await using PlayerRun player = await PlayerRun.JoinAsync(server, "-autoraft");
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("useVessel {") && l.Contains("\"id\":\"vessel_1\",\"action\":\"board\""));
        server.Scene.rider = new VesselRider { vesselId = raft.id };
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("useVessel {") && l.Contains("\"action\":\"helm\""));
        raft.pilot = "p1";
        JObject drive = Json(await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("driveVessel {")));
        Assert.Equal(1f, (float)drive["sail"]);
        Assert.Equal(0.1f, (float)drive["steer"], 3);
    }

    [Fact]
    public async Task AudioUiProbeOpensThePauseMenuAndProbesTheVolumeSliders()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server, "-screenshot", TempPng(), "-screenshotdelay", "60", "-audiouiprobe");
        // The probe clicks each slider through the EventSystem's raycasts. The engine stand-in lays out and hits no UI,
        // so here the first slider gets no ray; in the player the probe prints "[Audio UI probe] PASS effects ...".
        await player.WaitForAsync(l => l.StartsWith("[Audio UI probe] PASS effects") || l.Contains("Slider does not receive pointer rays: effects"));
        Assert.Contains("Text AlleToPauseMenu/Card/Title: Settings", player.Lines);
    }

    [Fact]
    public async Task WildlifePreviewReplacesTheMenuAndIsPhotographed()
    {
        string png = TempPng();
        await using PlayerRun player = PlayerRun.Start("-batchmode", "-wildlifepreview", "wolf", "-screenshot", png, "-screenshotdelay", "0", "-quitafterscreenshot");
        await player.SendAsync("screen");
        Assert.Equal(0, Ended(player));
        Assert.Contains("[AlleTo] DevOptions: offscreen screenshot -> " + png, player.Lines);
        Assert.True(new FileInfo(png).Length > 0);
        Assert.DoesNotContain(player.Lines, l => l.Contains("AlleToMainMenu/") || l.Contains("Exception"));
    }

    [Fact]
    public async Task CharacterPreviewAndAvatarSwitchesStageEveryCreatureAndLineup()
    {
        await using GameServer server = await GameServer.StartAsync();
        string png = TempPng();
        await using PlayerRun player = PlayerRun.Start("-batchmode", "-autoplay", "-name", "Ada", "-server", server.Address, "-screenshot", png,
            "-screenshotdelay", "1", "-quitafterscreenshot", "-charpreview", "boar,fish,wolf,bear,deer,hare,goat", "-charpreviewanim", "walk",
            "-charlineup", "leather_cap|leather_cap,leather_shoes", "-charlineupheld", "spear", "-charcam", "3,1.5,20,1,50", "-chartarget", "wolf", "-charhideplayer",
            "-avatarheld", "torch", "-avataranim", "walk", "-avatarstance", "crouch", "-avatararmor", "leather_cap", "-avatarscale", "1.2",
            "-avataryaw", "45", "-vmfirstperson", "-vmaction", "throw", "-vmphase", "0.5", "-crossbowloaded");
        await PlayerRun.WaitForLogAsync(server, l => l.StartsWith("state {"));
        Assert.Equal(0, Ended(player));
        // The stand-in draws nothing: what can be seen here is that every creature, the lineup and the overrides are built
        // and animated up to the picture without a fault.
        Assert.Contains("[AlleTo] DevOptions: offscreen screenshot -> " + png, player.Lines);
        Assert.DoesNotContain(player.Lines, l => l.Contains("Exception"));
    }
}
