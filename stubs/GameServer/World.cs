// Stand-in for the world that an AlleTo game server publishes under /data (as 003_AlleToNet's
// WorldClient reads it): a small generated island around the spawn at the origin, laid out so that every
// job can be tried a few metres from the spawn (on its +z side: the player spawns facing -z and turns round),
// the initial structures and deployables that Play.cs sends, and a map layer rendered from the heights as a PNG.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AlleTo.Core;
using AlleTo.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace AlleTo.Stubs;

static class World
{
    const int Size = 129;                  // grid points a side
    const float Spacing = 2f, Origin = -128f, Radius = 30f, Peak = 3f, Seabed = -8f;
    const string MapImage = "island.png";

    public static readonly WorldData Data = MakeWorld();
    public static readonly TerrainSampler Terrain = new TerrainSampler(Data);

    public static readonly List<TreeDef> Trees = new List<TreeDef>
    {
        Tree("pine", -3, 5, 0), Tree("oak", 3, 6, 1), Tree("pine", -14, 12, 2), Tree("oak", 12, -10, 3),
    };
    public static readonly List<BushDef> Bushes = new List<BushDef> { Bush(-1.5f, 3.5f, 0) };
    public static readonly List<NodeDef> Nodes = new List<NodeDef>
    {
        Node("rock", 4.5f, 3, 0, .8f, 1f), Node("ore", -5, 2.5f, 1, .8f, 1f), Node("pebble", 1, 2.5f, 2, .3f, .15f),
    };

    // A wooden foundation with a doorway on its north edge, facing the spawn.
    const int HouseX = 2, HouseZ = 3;
    static readonly float Floor = Building.CellGround(Terrain, HouseX, HouseZ).hi + GameConfig.FoundationClearance;
    public static readonly List<StructureState> Structures = new List<StructureState>
    {
        new StructureState { id = "structure_1", type = "foundation", material = "wood", gx = HouseX, gz = HouseZ, y = Floor,
            owner = "stand-in", hp = GameConfig.StructureMaxHp("foundation") },
        new StructureState { id = "structure_2", type = "doorframe", material = "wood", gx = HouseX, gz = HouseZ, y = Floor,
            side = "n", owner = "stand-in", hp = GameConfig.StructureMaxHp("doorframe") },
    };
    public static readonly List<DeployableState> Deployables = new List<DeployableState>
    {
        Deployable("deployable_1", "storage_box", -2.5f, 9), Deployable("deployable_2", "campfire", 1, 10),
        Deployable("deployable_3", "tanning_rack", 3.5f, 10),
    };
    /// <summary>What openContainer shows; the storage box holds a few things.</summary>
    public static readonly Dictionary<string, ContainerView> Containers = Deployables.ToDictionary(d => d.id, d =>
    {
        var view = new ContainerView { id = d.id, type = d.type, slots = Items.EmptySlots(AlleTo.Core.Deployables.Get(d.type).Slots) };
        if (d.type == "storage_box") { Items.AddItem(view.slots, "wood", 20, false); Items.AddItem(view.slots, "berries", 5, false); }
        return view;
    });

    /// <summary>The starter slots plus the tools, materials, structures and deployables the jobs use.</summary>
    public static List<ItemStack> Inventory()
    {
        List<ItemStack> slots = Items.StarterSlots();
        foreach (var (id, count) in Kit) Items.AddItem(slots, id, count);
        return slots;
    }
    static readonly (string, int)[] Kit =
    {
        ("stone_pickaxe", 1), ("flint_knife", 1), ("spear", 1), ("bow", 1), ("wood_foundation", 10), ("storage_box", 2),
        ("raft", 1), ("fishing_rod", 1), ("waterskin", 1), ("hammer", 1), ("sling", 1), ("crossbow", 1), ("arrow", 20),
        ("stone", 20), ("wood", 100), ("wood_wall", 10), ("wood_doorframe", 4), ("wood_ceiling", 4), ("campfire", 2),
        ("torch", 1), ("cooked_meat", 5), ("berries", 10), ("fiber", 20), ("hide", 5), ("leather_cap", 1),
    };

    static float Height(float x, float z) => Math.Max(Seabed, Peak * (1 - (x * x + z * z) / (Radius * Radius)));
    static int Cell(float v) => (int)Math.Floor(v / GameConfig.CellSize);

    static WorldData MakeWorld()
    {
        var grid = new GridSpec { originX = Origin, originZ = Origin, spacing = Spacing, width = Size, height = Size };
        float[] heights = Heights(grid);
        var horizon = new GridSpec { originX = 2 * Origin, originZ = 2 * Origin, spacing = 16, width = 33, height = 33 };
        float max = Origin + (Size - 1) * Spacing;
        return new WorldData
        {
            version = 1, anchor = new LatLon { lat = GameConfig.AnchorLat, lon = GameConfig.AnchorLon }, scale = GameConfig.Scale,
            bounds = new Bounds2 { minX = Origin, maxX = max, minZ = Origin, maxZ = max }, seaLevel = GameConfig.SeaLevel,
            grid = grid, heights = heights, vegetation = heights.Select(h => h > .5f ? .7f : 0f).ToArray(),
            horizon = new HorizonData { grid = horizon, heights = Heights(horizon) },
            sources = new List<string> { "stand-in" }, bakedAt = "2025-01-01T00:00:00Z",
        };
    }

    static float[] Heights(GridSpec g)
    {
        var h = new float[g.width * g.height];
        for (int iz = 0; iz < g.height; iz++)
            for (int ix = 0; ix < g.width; ix++) h[iz * g.width + ix] = Height(g.originX + ix * g.spacing, g.originZ + iz * g.spacing);
        return h;
    }

    static TreeDef Tree(string species, float x, float z, int k) => new TreeDef
    {
        species = species, id = "tree_" + Cell(x) + "_" + Cell(z) + "_" + k, cx = Cell(x), cz = Cell(z),
        x = x, y = Terrain.HeightAt(x, z), z = z, scale = 1, rot = k * 1.3f,
    };

    static BushDef Bush(float x, float z, int k) => new BushDef
    {
        id = "bush_" + Cell(x) + "_" + Cell(z) + "_" + k, cx = Cell(x), cz = Cell(z), k = k,
        x = x, y = Terrain.HeightAt(x, z), z = z, scale = 1, flowering = true,
    };

    static NodeDef Node(string kind, float x, float z, int k, float radius, float height) => new NodeDef
    {
        id = kind + "_" + Cell(x) + "_" + Cell(z) + "_" + k, kind = kind, cx = Cell(x), cz = Cell(z), k = k,
        x = x, y = Terrain.HeightAt(x, z), z = z, scale = 1, radius = radius, height = height,
    };

    static DeployableState Deployable(string id, string type, float x, float z) => new DeployableState
    {
        id = id, type = type, x = x, y = Terrain.HeightAt(x, z), z = z, owner = "stand-in",
    };

    public static void Map(WebApplication app)
    {
        Geo.GameToLatLon(Data.bounds.minX, Data.bounds.minZ, out double north, out double west);
        Geo.GameToLatLon(Data.bounds.maxX, Data.bounds.maxZ, out double south, out double east);
        var meta = new MapMeta
        {
            version = 1, bakedAt = Data.bakedAt, sources = Data.sources, labels = new List<MapLabel>(),
            layers = new List<MapLayer> { new MapLayer { id = "context", image = MapImage, width = Size, height = Size,
                west = west, east = east, south = south, north = north, zoom = 15 } },
        };
        Serve(app, WorldClient.WorldPath, Data);
        Serve(app, WorldClient.TreesPath, new TreeList { trees = Trees });
        Serve(app, WorldClient.BushesPath, new BushList { bushes = Bushes });
        Serve(app, WorldClient.NodesPath, new NodeList { nodes = Nodes });
        Serve(app, WorldClient.MapMetaPath, meta);
        byte[] png = Png();
        app.MapGet(WorldClient.MapDir + MapImage, c =>
        {
            c.Response.ContentType = "image/png";
            return c.Response.Body.WriteAsync(png).AsTask();
        });
    }

    static void Serve(WebApplication app, string path, object body)
    {
        string json = JsonConvert.SerializeObject(body);
        app.MapGet(path, c => GameServer.WriteJson(c, json));
    }

    /// <summary>The heights as an RGB PNG, north (min z) at the top: sea blue by depth, sand, then grass.</summary>
    static byte[] Png()
    {
        var raw = new byte[Size * (1 + 3 * Size)];
        for (int row = 0, i = 0; row < Size; row++)
        {
            raw[i++] = 0; // filter: none
            for (int col = 0; col < Size; col++)
            {
                float h = Data.heights[row * Size + col];
                (int r, int g, int b) = h < Data.seaLevel ? (20, (int)(90 + 10 * h), (int)(170 + 8 * h))
                    : h < .5f ? (214, 200, 150) : (70, (int)(150 - 15 * h), 60);
                raw[i++] = (byte)r; raw[i++] = (byte)g; raw[i++] = (byte)b;
            }
        }
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, true)) z.Write(raw);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Size);
        header[8] = 8; header[9] = 2; // 8-bit RGB
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var word = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        s.Write(word);
        s.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
        s.Write(word);
    }
}
