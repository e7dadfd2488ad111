using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AlleTo.Stubs;

namespace AlleTo.Tests;

// The client calls fixed https hosts (game.example, game-store.example, game-updates.example). A Player started
// with Env(server) reaches them through this CONNECT proxy (HTTPS_PROXY), which tunnels them to the server
// stand-in's https port, whose certificate it trusts (SSL_CERT_FILE), as the README's hosts line would.
// Every tunnel goes to Target (a port on 127.0.0.1).
public sealed class HostsProxy : IDisposable
{
    readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    public int Target;
    /// <summary>The host:port of each tunnel asked for.</summary>
    public readonly ConcurrentQueue<string> Asked = new ConcurrentQueue<string>();

    public HostsProxy(int target)
    {
        Target = target;
        _listener.Start();
        _ = Accept();
    }

    public Dictionary<string, string> Env(GameServer server) => new Dictionary<string, string>
    {
        ["HTTPS_PROXY"] = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port,
        ["NO_PROXY"] = "127.0.0.1,localhost",
        ["SSL_CERT_FILE"] = server.CertificatePath,
    };

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Tunnel(client);
        }
    }

    async Task Tunnel(TcpClient client)
    {
        using (client)
        using (var target = new TcpClient())
        {
            try
            {
                NetworkStream from = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await from.ReadAsync(one) == 1) head.Append((char)one[0]);
                Asked.Enqueue(head.ToString().Split(' ')[1]);
                await target.ConnectAsync(IPAddress.Loopback, Target);
                await from.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                NetworkStream to = target.GetStream();
                await Task.WhenAny(from.CopyToAsync(to), to.CopyToAsync(from));
            }
            catch (Exception) { }   // a refused target or a closed tunnel: the client sees the connection end
        }
    }

    public void Dispose() => _listener.Stop();
}
