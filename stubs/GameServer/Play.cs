// Stand-in for the AlleTo game server's protocol on /ws (003_AlleToNet/src/Protocol.cs and Messages.cs):
// pong, hello -> welcome and the state lists (or a close: 4001 protocol, 4003 no account, 4000 to the older
// connection of the same player), snapshots at 20 Hz, chat, roster, voice and containers.
// A test adds to the snapshots (Scene) and sends other server messages (SendAsync).
// Every message it receives is printed as one line "<t> <json>"; none of them changes the world.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Core;
using AlleTo.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlleTo.Stubs;

public sealed partial class GameServer
{
    sealed class Peer
    {
        public WebSocket Socket;
        public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        /// <summary>Null until welcomed; then what the snapshots show of this player.</summary>
        public PlayerState State;
    }

    readonly ConcurrentDictionary<Peer, bool> _peers = new ConcurrentDictionary<Peer, bool>();
    /// <summary>The protocol a hello must carry; another one is closed with 4001.</summary>
    public int ProtocolVersion { get; set; } = GameConfig.ProtocolVersion;
    /// <summary>"name:N" and "token:T" to the player id and token first given for them.</summary>
    readonly Dictionary<string, (string id, string token)> _players = new Dictionary<string, (string, string)>();

    static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>What a test adds to every snapshot (creatures, vessels, riders, crossbow, bags): the stand-in has no rules that make them.</summary>
    public SnapshotMsg Scene { get; } = new SnapshotMsg();

    /// <summary>Sends a server message (e.g. died, respawn) to every welcomed player, as the game server would.</summary>
    public async Task SendAsync(object msg)
    {
        foreach (Peer p in _peers.Keys) await Send(p, msg);
    }

    void MapPlay(WebApplication app) => app.Map(GameConfig.WsPath, async c =>
    {
        if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
        var peer = new Peer { Socket = await c.WebSockets.AcceptWebSocketAsync() };
        // Stopping the server drops its connections, as a server that goes down does.
        using var ends = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted, app.Lifetime.ApplicationStopping);
        try { await Serve(peer, ends.Token); }
        catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
        finally { _peers.TryRemove(peer, out _); peer.Socket.Dispose(); }
    });

    async Task Serve(Peer peer, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var text = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult r = await peer.Socket.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await peer.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                return;
            }
            text.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            string raw = Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
            text.SetLength(0);
            JObject m;
            string t;
            try { m = JObject.Parse(raw); t = (string)m["t"]; }
            catch (Exception e) when (e is JsonException || e is ArgumentException) { continue; }
            Print(t + " " + m.ToString(Formatting.None));
            if (!await Handle(peer, t, m)) return;
        }
    }

    /// <summary>Answers what the stand-in answers; false when it closed the connection.</summary>
    async Task<bool> Handle(Peer peer, string t, JObject m)
    {
        PlayerState me = peer.State;
        switch (t)
        {
            case "ping":
                await Send(peer, new PongMsg { t = "pong", time = (double?)m["time"] ?? 0, serverTime = Now });
                break;
            case "hello" when me == null:
                return await Hello(peer, m.ToObject<HelloMsg>());
            case "state" when me != null:
                StateMsg s = m.ToObject<StateMsg>();
                me.x = s.x; me.y = s.y; me.z = s.z; me.yaw = s.yaw; me.anim = s.anim; me.stance = s.stance ?? me.stance;
                break;
            case "chat" when me != null:
                await SendAsync(new ChatMsg { t = "chat", from = me.id, name = me.name, text = (string)m["text"], serverTime = Now });
                break;
            case "roster" when me != null:
                await Send(peer, new RosterMsg { t = "roster",
                    players = _peers.Keys.Select(p => new OnlinePlayer { id = p.State.id, name = p.State.name }).ToArray() });
                break;
            case "voice" when me != null:
                var voice = new VoiceMsg { t = "voice", from = me.id, data = (string)m["data"], gain = 1 };
                foreach (Peer p in _peers.Keys) if (p != peer) await Send(p, voice);
                break;
            case "openContainer" when me != null && World.Containers.TryGetValue((string)m["id"] ?? "", out ContainerView view):
                await Send(peer, new ContainerMsg { t = "container", c = view });
                break;
            case "closeContainer" when me != null:
                await Send(peer, new ContainerClosedMsg { t = "containerClosed", id = (string)m["id"] });
                break;
        }
        return true;
    }

    async Task<bool> Hello(Peer peer, HelloMsg hello)
    {
        if (hello.protocol != ProtocolVersion) { await Close(peer, 4001, "Protocol mismatch"); return false; }
        Account account = AccountOf(hello.session);
        if (AccountsRequired && account == null) { await Close(peer, 4003, "Sign in again"); return false; }
        string name = account?.Username ?? (string.IsNullOrWhiteSpace(hello.name) ? "Wanderer" : hello.name.Trim());
        (string id, string token) who;
        lock (_players)
        {
            if (!(hello.token != null && _players.TryGetValue("token:" + hello.token, out who)) && !_players.TryGetValue("name:" + name, out who))
            {
                who = ("p" + (_players.Count / 2 + 1), Guid.NewGuid().ToString("N"));
                _players["name:" + name] = _players["token:" + who.token] = who;
            }
        }
        // The same player joining again replaces the older connection.
        foreach (Peer old in _peers.Keys.Where(p => p.State.id == who.id)) { _peers.TryRemove(old, out _); await Close(old, 4000, "Logged in elsewhere"); }
        int color = SocialRules.AppearanceColors[Math.Max(0, Array.IndexOf(SocialRules.AppearanceIds, hello.appearance))];
        float y = World.Terrain.HeightAt(GameConfig.SpawnX, GameConfig.SpawnZ);
        List<ItemStack> slots = World.Inventory();
        await Send(peer, new WelcomeMsg
        {
            t = "welcome", playerId = who.id, token = who.token, name = name, color = color,
            x = GameConfig.SpawnX, y = y, z = GameConfig.SpawnZ, hp = GameConfig.PlayerMaxHp, maxHp = GameConfig.PlayerMaxHp,
            food = GameConfig.SurvivalMaxFood, water = GameConfig.SurvivalMaxWater, stamina = GameConfig.StaminaMax, slots = slots, serverTime = Now, tickRate = GameConfig.TickRate,
        });
        await Send(peer, new StructuresMsg { t = "structures", list = World.Structures });
        await Send(peer, new DeployablesMsg { t = "deployables", list = World.Deployables });
        await Send(peer, new TreeStatesMsg { t = "treeStates", trees = World.Trees.Select(d => new TreeState { id = d.id, hp = GameConfig.TreeMaxHp }).ToList() });
        await Send(peer, new BushStatesMsg { t = "bushStates", bushes = World.Bushes.Select(d => new BushState { id = d.id }).ToList() });
        await Send(peer, new NodeStatesMsg { t = "nodeStates", nodes = World.Nodes.Select(d => new NodeState(d.id, AlleTo.Core.Nodes.Kind(d.kind).Hp, false)).ToList() });
        await Send(peer, new InventoryMsg { t = "inventory", slots = slots });
        peer.State = new PlayerState { id = who.id, name = name, color = color, x = GameConfig.SpawnX, y = y, z = GameConfig.SpawnZ,
            hp = GameConfig.PlayerMaxHp, anim = PlayerAnim.Idle };
        _peers[peer] = true;
        return true;
    }

    static async Task Send(Peer peer, object msg)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(Protocol.Encode(msg));
        await peer.SendLock.WaitAsync();
        try { await peer.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) when (peer.Socket.State != WebSocketState.Open) { }
        finally { peer.SendLock.Release(); }
    }

    static async Task Close(Peer peer, int code, string reason)
    {
        using var timeout = new CancellationTokenSource(2000);
        await peer.SendLock.WaitAsync();
        try { await peer.Socket.CloseAsync((WebSocketCloseStatus)code, reason, timeout.Token); }
        catch (OperationCanceledException) { }
        finally { peer.SendLock.Release(); }
    }

    /// <summary>Every tick, each welcomed player gets the others' last states.</summary>
    void StartSnapshots(CancellationToken stopping) => Task.Run(async () =>
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / GameConfig.TickRate));
        try
        {
            while (await timer.WaitForNextTickAsync(stopping))
            {
                Peer[] all = _peers.Keys.ToArray();
                foreach (Peer p in all)
                    await Send(p, new SnapshotMsg { t = "snapshot", serverTime = Now, players = all.Where(o => o != p).Select(o => o.State).ToList(),
                        creatures = Scene.creatures, vessels = Scene.vessels, vesselRiders = Scene.vesselRiders, rider = Scene.rider, crossbow = Scene.crossbow, bags = Scene.bags });
            }
        }
        catch (OperationCanceledException) { }
    });
}
