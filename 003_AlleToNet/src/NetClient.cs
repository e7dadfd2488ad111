using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Core;

namespace AlleTo.Net
{
    /// <summary>
    /// The game-side WebSocket engine.
    /// Threading model:
    ///   - Socket I/O runs on thread-pool tasks.
    ///   - <see cref="Poll"/> runs on the Unity main thread and dispatches decoded messages to a handler.
    ///   - Local/server time is a thread-safe <see cref="Stopwatch"/>, so pings are stamped
    ///     at the instant they are queued, not when a pool thread finally gets to them.
    /// Reconnect policy: every disconnect reason except a deliberate close / replacement / protocol
    /// mismatch is retried with capped backoff (1s, 2s, 5s, 10s, forever). <see cref="Connect"/> and
    /// <see cref="Disconnect"/> each bump a generation counter, and EVERY event, dispatch and re-arm
    /// checks it, so a superseded connection can never touch state.
    /// </summary>
    public sealed class NetClient : IDisposable
    {
        /// <summary>
        /// One ping every 2 s, so eight samples cover roughly the last 16 s of pongs.
        /// </summary>
        private const int PingIntervalMs = 2000;
        /// <summary>
        /// Window size for the lowest-RTT offset pick; the oldest sample is dropped once a ninth
        /// arrives.
        /// </summary>
        private const int ClockSamples = 8;
        private const int ConnectTimeoutMs = 8000;
        private const int ReceiveBufferBytes = 16 * 1024;
        /// <summary>
        /// Indexed by the attempt count and clamped to the last entry, so attempts 0,1,2,3 wait
        /// 1,2,5,10 s and every later attempt waits 10 s.
        /// </summary>
        private static readonly int[] ReconnectBackoffMs = { 1000, 2000, 5000, 10000 };

        /// <summary>
        /// Close codes in the private 4000 range; together with 4003 these end the run loop without
        /// a retry.
        /// </summary>
        private const int CloseReplaced = 4000;
        private const int CloseProtocolMismatch = 4001;

        private enum EventKind { Message, State }

        private struct NetEvent
        {
            /// <summary>
            /// Generation the event was raised under; Poll drops it once the counter has moved on,
            /// except for -1.
            /// </summary>
            public int Gen;
            public EventKind Kind;
            public string Text;       // Message: raw JSON
            public NetState State;    // State: new state
        }

        /// <summary>One physical connection. Every task is handed the connection it serves; a new
        /// attempt creates a new one, so a superseded connection can never write another's state.</summary>
        private sealed class Connection
        {
            public ClientWebSocket Socket;
            public CancellationTokenSource Cts;
            public readonly ConcurrentQueue<string> SendQueue = new ConcurrentQueue<string>();
            public readonly SemaphoreSlim SendSignal = new SemaphoreSlim(0);
            /// <summary>Set (right after a graceful close is queued) so the sender stops draining.</summary>
            public volatile bool CloseRequested;
        }

        // ---- config ----
        private readonly object _lock = new object();
        /// <summary>
        /// Bumped under _lock by Connect and Disconnect; any task holding an older value must stop
        /// touching shared state.
        /// </summary>
        private int _gen;
        private string _url;
        /// <summary>
        /// Cleared by Disconnect and by a fatal close; the run loop checks it after each attempt
        /// before scheduling a retry.
        /// </summary>
        private bool _wanted;

        private readonly ConcurrentQueue<NetEvent> _events = new ConcurrentQueue<NetEvent>();

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Pairs of (round-trip ms, offset estimate ms), oldest first; guarded by _lock.
        /// </summary>
        private readonly List<KeyValuePair<double, double>> _clockSamples = new List<KeyValuePair<double, double>>();
        private double _clockOffset;
        private double _rtt;

        // ---- lifetime ----
        private CancellationTokenSource _runCts;
        private Connection _conn;
        private bool _disposed;
        /// <summary>
        /// Main-thread only; lets Poll suppress repeated Connecting events raised on each retry.
        /// </summary>
        private NetState _lastDispatchedState;

        // ---- public, main-thread ----
        public event Action<NetState> StateChanged;

        /// <summary>Optional diagnostic sink (log file). Must be cheap & thread-safe.</summary>
        public Action<string> Log;

        private volatile NetState _state;
        public NetState State { get { return _state; } }

        /// <summary>Consecutive reconnect attempts since the last welcome.</summary>
        private volatile int _attempt;
        public int ReconnectAttempt { get { return _attempt; } }

        public bool Welcomed { get; private set; }
        public string PlayerId { get; private set; }
        public string Url { get { lock (_lock) { return _url; } } }
        public int? LastCloseStatus { get; private set; }
        public string LastCloseReason { get; private set; }
        public string LastError { get; private set; }

        /// <summary>Local monotonic milliseconds. Safe from any thread (uses <see cref="Stopwatch"/>).</summary>
        public double LocalTimeMs { get { return _clock.Elapsed.TotalMilliseconds; } }
        public double RttMs { get { lock (_lock) return _rtt; } }
        /// <summary>
        /// Offset is server minus local, so adding it to local time gives server time; e.g. local
        /// 5000 with offset 120000 gives 125000.
        /// </summary>
        public double EstimatedServerTimeMs { get { lock (_lock) return LocalTimeMs + _clockOffset; } }
        public double ClockOffsetMs { get { lock (_lock) return _clockOffset; } }

        /// <summary>Milliseconds until the next reconnect attempt fires (0 when not waiting).</summary>
        private double _retryAtLocalMs;
        public double ReconnectInMs
        {
            get
            {
                double at;
                lock (_lock) { at = _retryAtLocalMs; }
                return Math.Max(0, at - LocalTimeMs);
            }
        }

        /// <summary>Begins (or switches) the connection. Safe to call from the main thread.</summary>
        public void Connect(string wsUrl)
        {
            if (string.IsNullOrEmpty(wsUrl)) throw new ArgumentNullException("wsUrl");
            // Parsing here makes a malformed URL throw on the caller's thread before any state
            // changes.
            Uri uri = new Uri(wsUrl);

            int gen;
            CancellationToken token;
            CancellationTokenSource oldRun;
            Connection oldConn;
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException("NetClient");
                oldRun = _runCts;
                oldConn = _conn;
                _conn = null;
                // The new generation is taken under the same lock that detaches the old
                // connection, so the old loops see a stale gen from then on.
                _gen = gen = _gen + 1;
                _url = wsUrl;
                _wanted = true;
                _attempt = 0;
                _retryAtLocalMs = 0;
                _runCts = new CancellationTokenSource();
                token = _runCts.Token;
            }
            // Shutdown and cancel run outside the lock; the old run token is cancelled after 1 s,
            // which leaves time for a graceful close.
            ShutdownConnection(oldConn, true);
            CancelQuietly(oldRun, 1000);

            Welcomed = false;
            PlayerId = null;

            // The loop runs on the pool; Connect returns at once, and state changes reach the
            // caller through Poll.
            Task.Run(() => RunAsync(uri, gen, token));
        }

        /// <summary>Drops the connection and disables reconnection. Safe from the main thread.
        /// The close handshake runs in the background (1 second max) and the state flips to
        /// Disconnected immediately, so quit never blocks.</summary>
        public void Disconnect()
        {
            CancellationTokenSource oldRun;
            Connection oldConn;
            lock (_lock)
            {
                _wanted = false;
                // Bumping gen orphans any attempt still connecting, so it aborts its socket rather
                // than publishing it.
                ++_gen;
                oldRun = _runCts;
                _runCts = null;
                oldConn = _conn;
                _conn = null;
                _retryAtLocalMs = 0;
            }
            ShutdownConnection(oldConn, true);
            CancelQuietly(oldRun, 1000);

            Welcomed = false;
            // Gen -1 bypasses the generation check both here and in Poll, so this Disconnected
            // event is always applied and dispatched.
            SetState(NetState.Disconnected, gen: -1);
        }

        /// <summary>Called for every game message about to be queued (e.g. to show "Sending chat...").</summary>
        public event Action<string> Sending;

        /// <summary>Serializes and queues a message. Does not hit the socket and never blocks the caller.</summary>
        public void Send(object msg)
        {
            if (msg == null) return;
            Connection conn;
            lock (_lock) conn = _conn;
            // A connection that is no longer Connected (or shutting down) silently drops sends.
            if (conn == null || conn.CloseRequested || _state != NetState.Connected) return;
            conn.SendQueue.Enqueue(Protocol.Encode(msg));
            // Hide continuous traffic from the "Sending chat" debug line.
            if (!(msg is StateMsg) && !(msg is MoveOnVesselMsg) && !(msg is DriveVesselMsg))
            {
                // Reads the public field "t" by reflection; message types without one raise no
                // Sending event.
                string typeName = msg.GetType().GetField("t")?.GetValue(msg) as string;
                if (typeName != null)
                {
                    Sending?.Invoke(typeName);
                }
            }
            // Wakes the sender; a disposed semaphore means the connection is already gone, so the
            // send is dropped.
            try { conn.SendSignal.Release(); }
            catch (ObjectDisposedException) { }
        }

        public void Poll(Action<ServerMessage> handler)
        {
            // Only the events present at entry are drained, so events queued during dispatch wait
            // for the next Poll and one frame cannot spin forever.
            int locCount = _events.Count;
            while (locCount-- > 0)
            {
                NetEvent item;
                if (!_events.TryDequeue(out item)) break;
                // gen == -1 marks the final state-change event from Disconnect()/Dispose().
                if (item.Gen != Volatile.Read(ref _gen) && item.Gen != -1) continue;

                if (item.Kind == EventKind.State)
                {
                    // Any non-Connected state clears Welcomed, even when the same state is then
                    // skipped as a repeat.
                    if (item.State != NetState.Connected) Welcomed = false;
                    if (item.State == _lastDispatchedState) continue;
                    _lastDispatchedState = item.State;
                    try { StateChanged?.Invoke(item.State); }
                    catch (Exception ex) { LogLine("[net] StateChanged handler failed: " + ex); }
                    continue;
                }

                // Undecodable text yields null and is skipped without reaching the handler.
                ServerMessage msg = Protocol.Decode(item.Text);
                if (msg == null) continue;
                // Runs before the handler, so Welcomed, PlayerId and the clock are already updated
                // when the handler sees the message.
                Observe(msg);
                if (handler != null)
                {
                    try { handler(msg); }
                    catch (Exception ex) { LogLine("[net] handler for '" + msg.t + "' failed: " + ex); }
                }
            }
        }

        /// <summary>Tears down the connection and stops all background work. The object is unusable afterwards.</summary>
        public void Dispose()
        {
            // Disconnect runs before the flag is set, so it never meets an
            // ObjectDisposedException; later calls to Connect throw.
            Disconnect();
            lock (_lock) _disposed = true;
        }

        private void Observe(ServerMessage msg)
        {
            WelcomeMsg w = msg as WelcomeMsg;
            if (w != null)
            {
                Welcomed = true;
                PlayerId = w.playerId;
                // A welcome resets backoff, so the next drop retries after 1 s again.
                _attempt = 0;
                // Seed the clock offset from the handshake so the interpolation clock is right
                // before the first pong arrives.
                lock (_lock)
                {
                    // Only seeds the offset while no pong has arrived; once samples exist, the
                    // lowest-RTT sample owns the offset.
                    if (_clockSamples.Count == 0) _clockOffset = w.serverTime - LocalTimeMs;
                }
                return;
            }
            SnapshotMsg snap = msg as SnapshotMsg;
            if (snap != null)
            {
                lock (_lock)
                {
                    // A snapshot stamped ahead of the estimated server clock shows the estimate is
                    // behind; it is pulled forward by the gap and never moved back here.
                    double d = snap.serverTime - (LocalTimeMs + _clockOffset);
                    if (d > 0) _clockOffset += d;
                }
            }
        }

        /// <summary>
        /// One connection attempt loop. Retries every disconnect reason except a deliberate close /
        /// replacement by another client / protocol mismatch, which are treated as fatal.
        /// <paramref name="gen"/> is the generation captured by <see cref="Connect"/>; the loop stops
        /// the moment the counter moves on or <paramref name="runToken"/> is cancelled.
        /// </summary>
        private async Task RunAsync(Uri uri, int gen, CancellationToken runToken)
        {
            while (!runToken.IsCancellationRequested)
            {
                SetState(NetState.Connecting, gen);

                Connection conn = new Connection();
                conn.Socket = new ClientWebSocket();
                // Linked to the run token, so cancelling the run also tears down this connection's
                // loops.
                conn.Cts = CancellationTokenSource.CreateLinkedTokenSource(runToken);

                bool fatal = false;
                try
                {
                    conn.Socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

                    using (CancellationTokenSource connectCts =
                        CancellationTokenSource.CreateLinkedTokenSource(conn.Cts.Token))
                    {
                        // Separate linked source, so the 8 s connect timeout never cancels the
                        // connection's own token.
                        connectCts.CancelAfter(ConnectTimeoutMs);
                        await conn.Socket.ConnectAsync(uri, connectCts.Token).ConfigureAwait(false);
                    }

                    // Publish this connection only while its attempt is still current, so a
                    // superseded connect can never re-arm itself over a user-initiated Disconnect.
                    lock (_lock)
                    {
                        if (gen != _gen || runToken.IsCancellationRequested)
                        {
                            conn.Socket.Abort();
                            break;
                        }
                        _conn = conn;
                        _retryAtLocalMs = 0;
                    }

                    LastError = null;
                    LastCloseStatus = null;
                    LastCloseReason = null;
                    SetState(NetState.Connected, gen);

                    // The receive loop gets gen so its message events can be dropped once a newer
                    // connection takes over.
                    Task recv = ReceiveLoopAsync(conn, gen);
                    Task send = SendLoopAsync(conn);
                    // Ping is not awaited by WhenAny; its ending never counts as a disconnect.
                    Task ping = PingLoopAsync(conn);

                    // Either receive or send ending means the socket is finished; the others are
                    // then cancelled and awaited.
                    await Task.WhenAny(recv, send).ConfigureAwait(false);

                    CancelQuietly(conn.Cts, 0);
                    try { await Task.WhenAll(recv, send, ping).ConfigureAwait(false); }
                    catch { /* already logged inside the loops */ }
                    // A close status is only present when the server sent a close frame; transport
                    // errors leave it null and always retry.
                    if (conn.Socket.CloseStatus != null)
                    {
                        LastCloseStatus = (int)conn.Socket.CloseStatus.Value;
                        LastCloseReason = conn.Socket.CloseStatusDescription;
                        fatal = LastCloseStatus == CloseReplaced
                             || LastCloseStatus == CloseProtocolMismatch
                             || LastCloseStatus == 4003;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation without the run token being cancelled can only come from the
                    // connect timeout here.
                    if (!runToken.IsCancellationRequested) LastError = "Connection timed out";
                }
                catch (Exception ex)
                {
                    LastError = Unwrap(ex).Message;
                }
                finally
                {
                    // Clears _conn only if it still points at this connection, so a newer
                    // connection published meanwhile is kept.
                    lock (_lock) { if (ReferenceEquals(_conn, conn)) _conn = null; }
                    try { conn.Socket.Dispose(); } catch { }
                    try { conn.Cts.Dispose(); } catch { }
                }

                if (runToken.IsCancellationRequested) break;
                // A newer Connect or a Disconnect owns the state now; this loop must leave without
                // another SetState.
                lock (_lock) { if (gen != _gen || !_wanted) break; }

                if (fatal)
                {
                    LogLine("[net] closed by server (" + LastCloseStatus + " " + LastCloseReason + "); not reconnecting");
                    // The gen check keeps a stale loop from clearing _wanted set by a newer
                    // Connect.
                    lock (_lock) { if (gen == _gen) _wanted = false; }
                    SetState(NetState.Disconnected, gen);
                    break;
                }

                // _attempt is read before the increment, so the first retry uses index 0 (1 s).
                int delay = ReconnectBackoffMs[Math.Min(_attempt, ReconnectBackoffMs.Length - 1)];
                _attempt += 1;
                lock (_lock)
                {
                    // Published so ReconnectInMs can show a countdown; it is cleared when the next
                    // connection is published.
                    _retryAtLocalMs = LocalTimeMs + delay;
                }

                SetState(NetState.Connecting, gen);
                try
                {
                    await Task.Delay(delay, runToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ReceiveLoopAsync(Connection conn, int gen)
        {
            ClientWebSocket ws = conn.Socket;
            CancellationToken token = conn.Cts.Token;
            // Frames larger than the 16 KiB buffer arrive in pieces and are joined in the
            // MemoryStream until EndOfMessage.
            byte[] buffer = new byte[ReceiveBufferBytes];
            using (MemoryStream assembly = new MemoryStream())
            {
                try
                {
                    while (!token.IsCancellationRequested &&
                           (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent))
                    {
                        WebSocketReceiveResult result = await ws.ReceiveAsync(
                            new ArraySegment<byte>(buffer), token).ConfigureAwait(false);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // The server started the close; this answers the handshake within 1 s,
                            // otherwise the socket would stay in CloseReceived.
                            if (ws.State == WebSocketState.CloseReceived)
                            {
                                try
                                {
                                    using (CancellationTokenSource fin = new CancellationTokenSource(1000))
                                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", fin.Token)
                                                .ConfigureAwait(false);
                                }
                                catch { /* best effort */ }
                            }
                            break;
                        }

                        assembly.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage) continue;

                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            // GetBuffer avoids a copy; only Length bytes are valid, since the
                            // stream is reused and the buffer can be larger.
                            string text = Encoding.UTF8.GetString(assembly.GetBuffer(), 0, (int)assembly.Length);
                            // Pongs are consumed here, off the main thread, so a busy frame-time
                            // dispatch never skews the estimate; everything else routes through Poll.
                            if (!TryConsumePong(text))
                                _events.Enqueue(new NetEvent { Gen = gen, Kind = EventKind.Message, Text = text });
                        }
                        // Binary messages are joined and then dropped here; only text messages are
                        // decoded.
                        assembly.SetLength(0);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested) LastError = Unwrap(ex).Message;
                }
            }
        }

        private async Task SendLoopAsync(Connection conn)
        {
            ClientWebSocket ws = conn.Socket;
            CancellationToken token = conn.Cts.Token;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // One Release can cover several queued items; the inner loop drains them all,
                    // so extra signals only cause empty passes.
                    await conn.SendSignal.WaitAsync(token).ConfigureAwait(false);
                    string payload;
                    while (conn.SendQueue.TryDequeue(out payload))
                    {
                        // Returning ends the send task, which wakes RunAsync's WhenAny and tears
                        // the connection down.
                        if (ws.State != WebSocketState.Open) return;
                        byte[] bytes = Encoding.UTF8.GetBytes(payload);
                        await ws.SendAsync(new ArraySegment<byte>(bytes),
                            WebSocketMessageType.Text, true, token).ConfigureAwait(false);
                    }
                    // Checked only after the queue is drained, so messages queued before a
                    // graceful close are still sent first.
                    if (conn.CloseRequested)
                    {
                        if (ws.State == WebSocketState.Open)
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", token)
                                    .ConfigureAwait(false);
                        // Waits until the connection is cancelled, so the ending send task does
                        // not trigger teardown before the server's close reply.
                        await Task.Delay(-1, token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested) LastError = Unwrap(ex).Message;
            }
        }

        private async Task PingLoopAsync(Connection conn)
        {
            CancellationToken token = conn.Cts.Token;
            try
            {
                while (!token.IsCancellationRequested && !conn.CloseRequested)
                {
                    // Stamped at queue time, so socket congestion cannot masquerade as clock drift.
                    double stamped = LocalTimeMs;
                    conn.SendQueue.Enqueue(Protocol.Encode(new PingMsg { time = stamped }));
                    try { conn.SendSignal.Release(); }
                    catch (ObjectDisposedException) { return; }

                    await Task.Delay(PingIntervalMs, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Fast path for pongs: updates RTT + clock offset directly so they never wait for a Poll.
        /// Returns false for everything else (normal messages).
        /// </summary>
        private bool TryConsumePong(string text)
        {
            // Cheap prefilter: only short texts containing the quoted word pong are decoded;
            // others go to Poll untouched.
            if (text.Length > 200 || text.IndexOf("\"pong\"", StringComparison.Ordinal) < 0) return false;
            PongMsg pong = Protocol.Decode(text) as PongMsg;
            if (pong == null) return false;

            double now = LocalTimeMs;
            // Clamped at zero; time is this client's stamp echoed back, so both ends use the same
            // clock.
            double rtt = Math.Max(0, now - pong.time);

            lock (_lock)
            {
                // Exponential average weighting the new sample 25%; e.g. 100 then 60 gives 90. The
                // first sample seeds it directly.
                _rtt = _rtt == 0 ? rtt : (_rtt * 0.75 + rtt * 0.25);

                // offset = serverTime - localTime, compensated for one-way delay.
                double estimate = pong.serverTime + rtt * 0.5 - now;
                _clockSamples.Add(new KeyValuePair<double, double>(rtt, estimate));
                if (_clockSamples.Count > ClockSamples) _clockSamples.RemoveAt(0);

                // Take the offset from the lowest-RTT sample: the least contaminated by queueing delay.
                KeyValuePair<double, double> best = _clockSamples[0];
                for (int i = 1; i < _clockSamples.Count; ++i)
                {
                    // Strict less-than keeps the oldest of equal-RTT samples.
                    if (_clockSamples[i].Key < best.Key) best = _clockSamples[i];
                }
                _clockOffset = best.Value;
            }
            return true;
        }

        private void SetState(NetState state, int gen)
        {
            lock (_lock)
            {
                // A stale generation cannot move the state; -1 always applies.
                if (gen != -1 && gen != _gen) return;
                _state = state;
            }
            _events.Enqueue(new NetEvent { Gen = gen, Kind = EventKind.State, State = state });
        }

        /// <summary>Requests a graceful close (if Open) without blocking, then tears the socket down in the background.</summary>
        private static void ShutdownConnection(Connection conn, bool graceful)
        {
            if (conn == null) return;
            // Graceful close only from Open: the sender drains the queue and sends the close
            // frame; any other state is aborted at once.
            if (graceful && conn.Socket.State == WebSocketState.Open)
            {
                conn.CloseRequested = true;
                try { conn.SendSignal.Release(); }
                catch (ObjectDisposedException) { }
            }
            else
            {
                try { conn.Socket.Abort(); } catch { }
            }
        }

        private static void CancelQuietly(CancellationTokenSource cts, int delayMs)
        {
            if (cts == null) return;
            try
            {
                // A delay lets the graceful close run before the loops are cancelled.
                if (delayMs <= 0) cts.Cancel();
                else cts.CancelAfter(delayMs);
            }
            catch (ObjectDisposedException) { }
        }

        private static Exception Unwrap(Exception e)
        {
            while (e is AggregateException && e.InnerException != null) e = e.InnerException;
            // The socket exception's inner message is used for LastError, as it is usually the
            // more specific cause.
            if (e is WebSocketException && e.InnerException != null) return e.InnerException;
            return e;
        }

        private void LogLine(string line)
        {
            Action<string> log = Log;
            if (log == null) return;
            try { log(line); }
            catch { /* logging must never break networking */ }
        }
    }
}
