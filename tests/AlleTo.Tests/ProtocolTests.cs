/*
 * Checks the wire format and the address handling without any process or server: Protocol encodes
 * and decodes JSON messages tagged by t, and WorldClient.TryNormalizeAddress turns a typed address
 * into http and WebSocket bases.
 */
using AlleTo.Net;
using Xunit;

namespace AlleTo.Tests;

public class ProtocolTests
{
    [Fact]
    public void HelloIsTaggedAndLeavesOutNulls()
    {
        string json = Protocol.Encode(new HelloMsg { protocol = 12, name = "Ann" });
        Assert.Contains("\"t\":\"hello\"", json);
        // A null field is left out entirely, so no session key appears.
        Assert.DoesNotContain("session", json);
    }

    [Fact]
    public void DecodeReadsAWelcomeAndDropsUnknownTypes()
    {
        var welcome = Assert.IsType<WelcomeMsg>(Protocol.Decode("{\"t\":\"welcome\",\"playerId\":\"p1\",\"hp\":90}"));
        Assert.Equal(("p1", 90), (welcome.playerId, welcome.hp));
        Assert.Null(Protocol.Decode("{\"t\":\"nope\"}"));
    }

    [Fact]
    public void TryNormalizeAddressGivesHttpAndWebSocketBases()
    {
        // A bare host is lowercased and given http, port 3000 and a /ws path; wss maps to https on
        // 443; ftp fails, and so does port 70000, which is above 65535.
        Assert.True(WorldClient.TryNormalizeAddress("Game.Example", out string http, out string ws, out _));
        Assert.Equal(("http://game.example:3000", "ws://game.example:3000/ws"), (http, ws));
        Assert.True(WorldClient.TryNormalizeAddress("wss://game.example", out http, out _, out _));
        Assert.Equal("https://game.example:443", http);
        Assert.False(WorldClient.TryNormalizeAddress("ftp://game.example", out _, out _, out string error));
        Assert.NotNull(error);
        Assert.False(WorldClient.TryNormalizeAddress("game.example:70000", out _, out _, out _));
    }
}
