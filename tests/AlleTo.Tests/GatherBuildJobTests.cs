/*
 * Drives a Player child process with scripted input (look, hold, key, mouse, click, wait) against
 * a GameServer. Each test then waits on one of two outputs: Shown for a "Text " line the Player
 * prints, or Sent for a server log line with a given prefix. Movement is dead reckoning. Face
 * turns from the tracked yaw to the target's bearing, and Walk faces and then holds W for a set
 * time, so positions are where a timed walk is expected to end. Some tests push server messages
 * (stats, inventory, a placed deployable) to change what the client allows. Assert.Single on the
 * log then checks that the refused actions sent nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlleTo.Tests;

// Gathering, crafting, building and the things in the world (JOBS.md 19-24, 29-36), through the Player as a child
// process against the server stand-in: the world around the spawn (World.cs), the welcome's kit (hatchet selected in
// slot 1, pickaxe 2, knife 3, foundations 6, storage boxes 7, waterskin 0). The spawn faces -z; `look DX DY` turns
// the camera by -DX * 0.022 rad and pitches it by DY * 0.022 rad.
public class GatherBuildJobTests
{
    /// <summary>
    /// Returns the matching log line itself, which the storage box test parses as JSON.
    /// </summary>
    static Task<string> Sent(GameServer server, string start) => PlayerRun.WaitForLogAsync(server, l => l.StartsWith(start));

    static Task<string> Shown(PlayerRun player, string text) => player.WaitForAsync(l => l.StartsWith("Text ") && l.Contains(text));

    /// <summary>
    /// xUnit makes a new instance for each test, so this starts at 0 like the spawn; only Face
    /// updates it, and the look commands sent directly carry no yaw.
    /// </summary>
    float _yaw; // the camera's yaw: 0 faces -z

    /// <summary>Turns the camera with the mouse from (fromX, fromZ) toward (x, z), pitching it by pitch * 0.022 rad.</summary>
    Task Face(PlayerRun player, float fromX, float fromZ, float x, float z, float pitch = 0)
    {
        // Bearing with 0 facing -z: from (0, 0) to (-3, 5), Atan2(3, -5) ≈ 2.601 rad.
        float yaw = MathF.Atan2(fromX - x, fromZ - z);
        // Wraps the turn into [-π, π] so the camera goes the short way: from ≈ -1.768 (toward
        // (7.5, 1.5)) to π, the raw 4.910 becomes ≈ -1.373.
        float turn = MathF.IEEERemainder(yaw - _yaw, 2 * MathF.PI);
        _yaw = yaw;
        // look turns by -DX * 0.022 rad, so DX = -turn / 0.022: a turn of 2.601 rad sends "look
        // -118.2 0". Pitch is not tracked, so each pitch is relative to the current one. Invariant
        // formatting keeps a dot as the decimal separator.
        return player.SendAsync(FormattableString.Invariant($"look {-turn / 0.022f} {pitch}"));
    }

    /// <summary>Faces (x, z) from (fromX, fromZ) and walks forward for the given seconds.</summary>
    async Task Walk(PlayerRun player, float fromX, float fromZ, float x, float z, float seconds)
    {
        await Face(player, fromX, fromZ, x, z);
        await player.SendAsync("hold W", FormattableString.Invariant($"wait {seconds}"), "release W", "wait 0.3");
    }

    [Fact]
    public async Task ChopATreeWithTheHatchetOnly()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // The 0.8 s walk toward (-3, 5) brings the pine into reach, and a click with the hatchet
        // sends one hitTree.
        await Walk(player, 0, 0, -3, 5, 0.8f);
        await Shown(player, "Click: chop Aleppo pine");
        await player.SendAsync("mouse 0 click");
        await Sent(server, "hitTree {\"id\":\"tree_-1_0_0\"");
        // Pressing Alpha1 on the selected hatchet leaves it unequipped, so the next click is
        // refused on the client with a toast.
        await player.SendAsync("key Alpha1", "mouse 0 click");
        await Shown(player, "Toasts/Toast/Text: Equip your hatchet to chop");
        // The server's stats say the stamina is spent: the swing is refused on the client.
        await player.SendAsync("key Alpha1");
        // Alpha1 selects slot 0: each number key selects the slot one below it.
        await Sent(server, "selectSlot {\"slot\":0");
        await server.SendAsync(new StatsMsg { t = "stats", hp = 100, maxHp = 100, food = 100, water = 100, stamina = 0 });
        // The wait gives the client time to apply the zero stamina before the click.
        await player.SendAsync("wait 0.5", "mouse 0 click");
        await Shown(player, "Toasts/Toast/Text: Too tired");
        // Neither refused click was sent, so the first hit is still the only one.
        Assert.Single(server.Log, l => l.StartsWith("hitTree "));
    }

    [Fact]
    public async Task MineARockWithThePickaxeOnly()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await Walk(player, 0, 0, 4.5f, 3, 0.4f);
        await player.SendAsync("mouse 0 click");
        // The hatchet is still selected, so the rock gives the pickaxe toast; after Alpha2 the
        // click is sent.
        await Shown(player, "Toasts/Toast/Text: You need a pickaxe");
        await player.SendAsync("key Alpha2", "wait 0.2", "mouse 0 click");
        await Sent(server, "hitNode {\"id\":\"rock_0_0_0\"");
    }

    [Fact]
    public async Task PickUpAPebble()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Facing +z is a turn of π, sent as "look -142.8 0"; the pebble is reachable without
        // walking.
        await Face(player, 0, 0, 0, 1);
        await Shown(player, "E: pick up stone");
        await player.SendAsync("key E");
        await Sent(server, "useNode {\"id\":\"pebble_0_0_2\"");
    }

    [Fact]
    public async Task HarvestABush()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Same bearing as the tree but only 0.5 s, ending where the bush's prompt shows.
        await Walk(player, 0, 0, -3, 5, 0.5f);
        await Shown(player, "E: harvest bush");
        await player.SendAsync("key E");
        await Sent(server, "harvestBush {\"id\":\"bush_-1_0_0\"");
    }

    [Fact]
    public async Task TapResinAndSkinADeadBoarWithTheKnife()
    {
        await using GameServer server = await GameServer.StartAsync();
        // Set before joining so the dead boar is in the scene the Player receives, reachable from
        // the spawn once the knife is selected.
        server.Scene.creatures = new() { new CreatureState { id = "creature_1", species = "boar", anim = "dead", x = -1.5f, y = 3, z = -1.5f } };
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await player.SendAsync("key Alpha3");
        await Shown(player, "E: skin boar");
        await player.SendAsync("key E");
        await Sent(server, "skinCreature {\"id\":\"creature_1\"");
        // With the knife still selected, the pine's prompt offers resin tapping.
        await Walk(player, 0, 0, -3, 5, 0.8f);
        await Shown(player, "E: tap pine resin");
        await player.SendAsync("key E");
        await Sent(server, "tapTree {\"id\":\"tree_-1_0_0\"");
    }

    [Fact]
    public async Task DrinkAtTheShoreAndFromTheWaterskin()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Sprinting forward from the spawn for 4 s reaches the shore, where E offers a drink.
        await player.SendAsync("hold LeftShift", "hold W", "wait 4", "release W", "release LeftShift");
        await Shown(player, "E: drink");
        await player.SendAsync("key E");
        await Sent(server, "drink {");
        // Alpha0 selects the waterskin: at the water E fills it, and a click drinks from it.
        await player.SendAsync("key Alpha0");
        await Shown(player, "E: fill waterskin");
        await player.SendAsync("key E");
        await Sent(server, "fillWaterskin {");
        await player.SendAsync("mouse 0 click");
        await Sent(server, "drinkWaterskin {");
    }

    [Fact]
    public async Task CraftWhatTheMaterialsAndStationsAllow()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await player.SendAsync("key I");
        await player.WaitForAsync(l => l == "Button AlleToGameUi/AlleToGameUi/Inventory/Crafting/Recipes/Viewport/Content/Recipe_stone_pickaxe/Craft: Craft");
        // The copper pickaxe's cost line shows the missing ingots in red and the furnace
        // requirement, and it lists no Craft button.
        string cost = await player.WaitForAsync(l => l.Contains("/Recipe_copper_pickaxe/Cost: "));
        Assert.Contains("<color=#ef6b5e>Copper Ingot  0 / 10</color>", cost);
        Assert.Contains("Requires a furnace nearby", cost);
        Assert.DoesNotContain(player.Lines, l => l.StartsWith("Button ") && l.Contains("/Recipe_copper_pickaxe/"));
        // The copper click sends nothing, so the log holds only the stone pickaxe's craft.
        await player.SendAsync("click Recipe_copper_pickaxe/Craft", "click Recipe_stone_pickaxe/Craft");
        await Sent(server, "craft {\"recipe\":\"stone_pickaxe\"");
        Assert.Single(server.Log, l => l.StartsWith("craft "));
    }

    [Fact]
    public async Task PlaceAFoundationWithinReach()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Alpha6 is slot 5, as the place message shows; "look 0 -10" pitches the aim down by 0.22
        // rad onto ground within reach.
        await player.SendAsync("key Alpha6", "look 0 -10");
        await Shown(player, "Click: place Wooden Foundation");
        await player.SendAsync("mouse 0 click");
        await Sent(server, "place {\"slot\":5,\"type\":\"foundation\"");
        // Raises the aim by 0.154 rad, a net pitch of -0.066 rad, which puts the target beyond
        // reach.
        await player.SendAsync("look 0 7");
        await Shown(player, "Too far away");
        await player.SendAsync("wait 1", "mouse 0 click");
        await Shown(player, "Toasts/Toast/Text: Too far away");
        // The refused click sent no second place.
        Assert.Single(server.Log, l => l.StartsWith("place "));
    }

    [Fact]
    public async Task OpenADoor()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        // Two timed legs: toward (7.5, 1.5), then a turn of about -1.373 rad ("look 62.4 0")
        // toward +z to the door.
        await Walk(player, 0, 0, 7.5f, 1.5f, 1.7f);
        await Walk(player, 7.5f, 1.5f, 7.5f, 6.5f, 1.1f);
        await Shown(player, "E: open door");
        await player.SendAsync("key E");
        await Sent(server, "useDoor {\"id\":\"structure_2\"");
    }

    [Fact]
    public async Task DamageAStructureAndRepairItWithTheHammer()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await Walk(player, 0, 0, 7.5f, 1.5f, 1.7f);
        await Walk(player, 7.5f, 1.5f, 7.5f, 6.5f, 1.1f);
        await player.SendAsync("mouse 0 click");
        await Sent(server, "hitStructure {\"id\":\"structure_");
        // The kit's hammer is in the backpack; the server's inventory puts one in the first hotbar slot.
        var slots = Items.StarterSlots();
        slots[0] = new ItemStack("hammer", 1);
        await server.SendAsync(new InventoryMsg { t = "inventory", slots = slots, selected = 0 });
        await Shown(player, "Click: repair ");
        await player.SendAsync("mouse 0 click");
        await Sent(server, "repairStructure {\"id\":\"structure_");
        // The second click was the repair, so there is still a single hit.
        Assert.Single(server.Log, l => l.StartsWith("hitStructure "));
    }

    [Fact]
    public async Task PlaceAStorageBoxApartFromOthers()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await player.SendAsync("key Alpha7", "look 0 -10");
        await Shown(player, "Click: place Small Storage Box");
        await player.SendAsync("mouse 0 click");
        // Alpha7 is slot 6; the line after "deploy " is parsed for the x and z the client asked
        // for.
        JObject deploy = JObject.Parse((await Sent(server, "deploy {\"slot\":6,")).Substring("deploy ".Length));
        // The server places it where asked; the same spot is then taken.
        await server.SendAsync(new DeployablePlacedMsg { t = "deployablePlaced",
            d = new DeployableState { id = "deployable_9", type = "storage_box", x = (float)deploy["x"], y = 3, z = (float)deploy["z"] } });
        await Shown(player, "Too close to another item");
        await player.SendAsync("wait 1", "mouse 0 click");
        await Shown(player, "Toasts/Toast/Text: Too close to another item");
        // The refused click sent no second deploy.
        Assert.Single(server.Log, l => l.StartsWith("deploy "));
    }

    [Fact]
    public async Task OpenAStorageBoxTakeAStackAndCloseIt()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await Walk(player, 0, 0, -1.5f, 7, 1.6f);
        // Pitch -8 aims 0.176 rad down at the box from where the walk ends.
        await Face(player, -1.5f, 7, -2.5f, 9, -8);
        await Shown(player, "F: open Small Storage Box");
        await player.SendAsync("key F");
        await Sent(server, "openContainer {\"id\":\"deployable_1\"");
        await Shown(player, "Container/Title: SMALL STORAGE BOX");
        // Holding LeftShift while clicking sends a transfer out of the container's slot 0.
        await player.SendAsync("hold LeftShift", "click Container/Slot0", "release LeftShift");
        await Sent(server, "transfer {\"from\":{\"container\":\"deployable_1\",\"slot\":0},");
        await player.SendAsync("click Container/Close");
        await Sent(server, "closeContainer {\"id\":\"deployable_1\"");
    }

    [Fact]
    public async Task LightTheCampfireAndStartTanning()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await Walk(player, 0, 0, 2.25f, 8, 1.8f);
        await Face(player, 2.25f, 8, 1, 10, -8);
        await Shown(player, "E: light campfire");
        await player.SendAsync("key E");
        await Sent(server, "toggleFire {\"id\":\"deployable_2\"");
        // From the same spot, a pitch of 4 raises the aim by 0.088 rad from the earlier -8.
        await Face(player, 2.25f, 8, 3.5f, 10, 4);
        await Shown(player, "F: open Tanning Rack");
        await player.SendAsync("key F");
        // The rack opens in the Campfire panel, whose Light button reads "Start tanning".
        await Shown(player, "Campfire/Light/Text: Start tanning");
        await player.SendAsync("click Campfire/Light");
        await Sent(server, "startTanning {\"id\":\"deployable_3\"");
    }

    [Fact]
    public async Task LootABagWithEOrF()
    {
        await using GameServer server = await GameServer.StartAsync();
        // The bag at (0, 3, -2) lies straight ahead of the spawn's -z facing, so no turn is
        // needed.
        server.Scene.bags = new() { new BagState { id = "bag_1", label = "Bob", x = 0, y = 3, z = -2 } };
        await using PlayerRun player = await PlayerRun.JoinAsync(server);
        await Shown(player, "E / F: loot Bob's bag");
        await player.SendAsync("key E", "wait 0.2", "key F");
        // E and F each send a lootBag; the predicate ignores the Player's line and waits for two
        // in the server log.
        await player.WaitForAsync(_ => server.Log.Count(l => l.StartsWith("lootBag {\"id\":\"bag_1\"")) == 2);
    }
}
