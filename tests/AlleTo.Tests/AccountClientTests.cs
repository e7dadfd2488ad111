/*
 * Tests AccountClient's login and username calls against a local HTTP listener, and
 * AccountSessionStore's saved session for each server. Each HTTP test builds its own Service,
 * which answers with one fixed status and body. The Service records every request as
 * "path|Authorization|body", and the tests compare those records with exact strings. The `using`
 * declaration disposes the Service, which closes the listener and ends its accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Net;
using Xunit;

namespace AlleTo.Tests;

public class AccountClientTests
{
    // A loopback account service that answers every request with one status and body and
    // records what it was asked ("path|authorization|body").
    sealed class Service : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public readonly string Origin;

        public Service(int status, string reply)
        {
            // Binding a TcpListener to port 0 makes the OS pick a free loopback port. The probe is
            // stopped right after reading that port, so the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Origin + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // After Dispose closes the listener, GetContextAsync throws, and the catch
                    // ends the loop instead of leaving it running.
                    try { c = await _listener.GetContextAsync(); }
                    catch { return; }
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    // The record is added before the response is closed, so it already exists when
                    // the client's awaited call returns. A missing Authorization header joins as
                    // empty text, which gives the "||" in the login record.
                    lock (Requests) Requests.Add(c.Request.Url.AbsolutePath + "|" + c.Request.Headers["Authorization"] + "|" + body);
                    // The status has to be set before anything is written to the output stream,
                    // because writing sends the headers.
                    c.Response.StatusCode = status;
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task LoginReturnsTheSession()
    {
        using var service = new Service(200, "{\"session\":\"s-1\"}");
        // The login is posted with no Authorization header and with the email and password as
        // JSON, and it returns the "session" field.
        Assert.Equal("s-1", await AccountClient.LoginAsync(service.Origin, "a@b.example", "pw", CancellationToken.None));
        Assert.Equal("/api/account/login||{\"email\":\"a@b.example\",\"password\":\"pw\"}", Assert.Single(service.Requests));
    }

    [Fact]
    public async Task GuestLoginMakesNoRequest()
    {
        using var service = new Service(200, "{\"session\":\"s-1\"}");
        // Empty email and password count as a guest: the result is null and the service records
        // nothing.
        Assert.Null(await AccountClient.LoginAsync(service.Origin, "", "", CancellationToken.None));
        Assert.Empty(service.Requests);
    }

    [Fact]
    public async Task RejectedSessionThrowsUnauthorized()
    {
        using var service = new Service(401, "{\"error\":\"Sign in again.\"}");
        // A 401 reply becomes UnauthorizedAccessException. The session goes out as a Bearer token,
        // and a null argument is posted as "{}".
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => AccountClient.UsernameAsync(service.Origin, "s-1", null, CancellationToken.None));
        Assert.Equal("/api/account/username|Bearer s-1|{}", Assert.Single(service.Requests));
    }

    [Fact]
    public void SavedSessionIsSharedByBothSpellingsOfAServer()
    {
        // LocalApplicationData is $XDG_DATA_HOME on Linux; point it at a fresh folder.
        string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A GUID folder under the temp path keeps this run separate from any real saved sessions.
        string dir = Path.Combine(Path.GetTempPath(), "alleto-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        try
        {
            AccountSessionStore.Save("https://game.example", "s-1");
            // A session saved under the URL without a port is found under the explicit ":443"
            // spelling, and clearing either spelling clears both.
            Assert.Equal("s-1", AccountSessionStore.Load("https://game.example:443"));
            AccountSessionStore.Clear("https://game.example:443");
            Assert.Null(AccountSessionStore.Load("https://game.example"));
        }
        finally
        {
            // The environment variable is process-wide, so it is restored, and the folder removed,
            // even when an assertion fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
