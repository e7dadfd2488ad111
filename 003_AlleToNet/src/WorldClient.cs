/*
 * Fetches a game server's world data over HTTP and turns user-typed server addresses into
 * canonical base URLs. Each Download method appends a fixed path to a normalized http base and
 * reads the body, through GetJsonAsync or directly for map images. It then repairs or rejects what
 * was parsed: null entries and entries without ids are dropped, and missing lists become empty.
 * All requests share one lazily created HttpClient. TryNormalizeAddress produces the http base
 * that the downloads, ToWebSocketUrl and ServerKey consume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Core;
using Newtonsoft.Json;

namespace AlleTo.Net
{
    public static class WorldClient
    {
        public const string WorldPath = "/data/world.json";
        public const string TreesPath = "/data/trees.json";
        public const string BushesPath = "/data/bushes.json";
        public const string NodesPath = "/data/nodes.json";
        /// <summary>
        /// Directory prefix for layer images; DownloadMapImageAsync appends a single escaped file
        /// name to it.
        /// </summary>
        public const string MapDir = "/data/map/";
        public const string MapMetaPath = "/data/map/map.json";

        /// <summary>
        /// Guards the lazy creation below so concurrent first calls still end up with one shared
        /// client.
        /// </summary>
        private static readonly object HttpLock = new object();
        private static HttpClient _http;
        /// <summary>
        /// Built on first use with gzip/deflate response decoding and a 60-second timeout, then
        /// reused by every request in this class.
        /// </summary>
        private static HttpClient Http
        {
            get
            {
                lock (HttpLock)
                {
                    if (_http == null)
                    {
                        HttpClient c = new HttpClient(new HttpClientHandler
                        {
                            AutomaticDecompression =
                                System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                        });
                        c.Timeout = TimeSpan.FromSeconds(60);
                        _http = c;
                    }
                    return _http;
                }
            }
        }

        /// <summary>
        /// Runs the parsed world through Validate before returning. Callers get a usable grid or an
        /// exception: ServerHttpException for a non-success status, InvalidDataException for bad
        /// content.
        /// </summary>
        public static async Task<WorldData> DownloadWorldAsync(string httpBase,
            IProgress<DownloadProgress> progress = null, CancellationToken ct = default(CancellationToken))
        {
            WorldData data = await GetJsonAsync<WorldData>(httpBase + WorldPath, progress, ct).ConfigureAwait(false);
            Validate(data);
            return data;
        }

        /// <summary>
        /// A missing body or a missing trees array yields an empty list, not null. Null and id-less
        /// entries are removed.
        /// </summary>
        public static async Task<List<TreeDef>> DownloadTreesAsync(string httpBase,
            IProgress<DownloadProgress> progress = null, CancellationToken ct = default(CancellationToken))
        {
            TreeList list = await GetJsonAsync<TreeList>(httpBase + TreesPath, progress, ct).ConfigureAwait(false);
            List<TreeDef> trees = (list != null && list.trees != null) ? list.trees : new List<TreeDef>();
            trees.RemoveAll(t => t == null || string.IsNullOrEmpty(t.id));
            return trees;
        }

        /// <summary>
        /// Same cleanup as DownloadTreesAsync, applied to bushes.json.
        /// </summary>
        public static async Task<List<BushDef>> DownloadBushesAsync(string httpBase,
            IProgress<DownloadProgress> progress = null, CancellationToken ct = default(CancellationToken))
        {
            BushList list = await GetJsonAsync<BushList>(httpBase + BushesPath, progress, ct).ConfigureAwait(false);
            List<BushDef> bushes = (list != null && list.bushes != null) ? list.bushes : new List<BushDef>();
            bushes.RemoveAll(b => b == null || string.IsNullOrEmpty(b.id));
            return bushes;
        }

        /// <summary>
        /// Same cleanup as DownloadTreesAsync, applied to nodes.json.
        /// </summary>
        public static async Task<List<NodeDef>> DownloadNodesAsync(string httpBase,
            IProgress<DownloadProgress> progress = null, CancellationToken ct = default(CancellationToken))
        {
            NodeList list = await GetJsonAsync<NodeList>(httpBase + NodesPath, progress, ct).ConfigureAwait(false);
            List<NodeDef> nodes = (list != null && list.nodes != null) ? list.nodes : new List<NodeDef>();
            nodes.RemoveAll(n => n == null || string.IsNullOrEmpty(n.id));
            return nodes;
        }

        // Optional server-side map: returns the manifest, or null when the server doesn't serve one (404).
        // Only 404 counts as "no map": any other failure propagates to the caller.
        public static async Task<MapMeta> DownloadMapMetaAsync(string httpBase,
            CancellationToken ct = default(CancellationToken))
        {
            try
            {
                MapMeta meta = await GetJsonAsync<MapMeta>(httpBase + MapMetaPath, null, ct).ConfigureAwait(false);
                // An empty body or a literal JSON null deserializes to null and is treated as no
                // map.
                if (meta == null) return null;
                if (meta.layers == null) meta.layers = new List<MapLayer>();
                // Layers without an image name have nothing to download, so they are dropped;
                // labels only need to be non-null.
                meta.layers.RemoveAll(l => l == null || string.IsNullOrEmpty(l.image));
                if (meta.labels == null) meta.labels = new List<MapLabel>();
                meta.labels.RemoveAll(l => l == null);
                if (meta.sources == null) meta.sources = new List<string>();
                return meta;
            }
            catch (ServerHttpException e) when (e.StatusCode == 404)
            {
                // Reached only for a 404 from GetJsonAsync; the exception filter lets every other
                // status propagate.
                return null;
            }
        }

        // One layer's image file.
        public static async Task<byte[]> DownloadMapImageAsync(string httpBase, string file,
            CancellationToken ct = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(file)) throw new ArgumentException("file is empty", "file");
            // Backslashes become slashes and only the last segment is kept, so "a/b/x.png" and
            // "..\\x.png" both request "x.png" directly under MapDir.
            string name = file.Replace('\\', '/');
            int slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            // Rejects names with nothing after the last slash, such as "maps/", and the bare dot
            // segments.
            if (name.Length == 0 || name == "." || name == "..")
                throw new ArgumentException("bad map file name '" + file + "'", "file");
            // Escaping keeps spaces and characters such as '?' or '#' inside the file-name part of
            // the URL.
            string url = httpBase + MapDir + Uri.EscapeDataString(name);
            // ResponseContentRead buffers the whole body before returning; unlike GetJsonAsync, no
            // progress is reported.
            HttpResponseMessage res = await Http.GetAsync(url,
                HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            using (res)
            {
                if (!res.IsSuccessStatusCode) throw new ServerHttpException(url, (int)res.StatusCode);
                return await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Streams the body into memory in 64 KB chunks, reporting progress along the way, then
        /// deserializes the buffered bytes as UTF-8 JSON with Newtonsoft's default settings.
        /// Completing at headers lets reading start while the body is still arriving, which is what
        /// makes the progress reports possible.
        /// </summary>
        private static async Task<T> GetJsonAsync<T>(string url, IProgress<DownloadProgress> progress,
            CancellationToken ct)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                HttpResponseMessage res = await Http.SendAsync(req,
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                using (res)
                {
                    if (!res.IsSuccessStatusCode)
                        throw new ServerHttpException(url, (int)res.StatusCode);
                    // -1 when the response carries no Content-Length, e.g. chunked transfer.
                    long total = res.Content.Headers.ContentLength.GetValueOrDefault(-1);
                    // Pre-sizes the buffer to the announced length, capped to the int range, or to
                    // 1 MB when the length is unknown.
                    MemoryStream buffer = new MemoryStream(total > 0
                        ? (int)Math.Min(total, int.MaxValue)
                        : 1024 * 1024);
                    using (Stream stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        byte[] chunk = new byte[64 * 1024];
                        long received = 0;
                        long lastReport = -1;
                        while (true)
                        {
                            int n = await stream.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                            if (n <= 0) break;
                            buffer.Write(chunk, 0, n);
                            received += n;
                            // Reports at most once per 32 KB received. With 16 KB reads: 16384
                            // gives a gap of 16385, no report; 32768 gives 32769, report,
                            // lastReport = 32768; 49152 gives no report; 65536 gives a report.
                            if (progress != null && (received - lastReport) >= 32 * 1024)
                            {
                                lastReport = received;
                                // Total is raised to received if the server sends more than
                                // announced, so Received never exceeds Total; -1 means the size is
                                // unknown.
                                progress.Report(new DownloadProgress
                                {
                                    Received = received,
                                    Total = total > 0 ? Math.Max(total, received) : -1
                                });
                            }
                        }
                        // A final report marks completion with Total = Received, even when the
                        // length was unknown or no chunk report fired.
                        if (progress != null)
                            progress.Report(new DownloadProgress { Received = received, Total = received });
                    }
                    // Rewinds so the reader starts at the first byte written.
                    buffer.Position = 0;
                    using (StreamReader sr = new StreamReader(buffer, System.Text.Encoding.UTF8))
                    using (JsonTextReader jr = new JsonTextReader(sr))
                        return JsonSerializer.CreateDefault().Deserialize<T>(jr);
                }
            }
        }

        /// <summary>
        /// Rejects world data the grid can't be indexed with: the grid must be at least 2x2 with at
        /// least width*height heights, and extra heights are allowed. A missing or short vegetation
        /// array is replaced with zeros instead of failing. For example, a 3x4 grid with 12 heights
        /// and no vegetation gets 12 zeros.
        /// </summary>
        private static void Validate(WorldData d)
        {
            if (d == null) throw new InvalidDataException("world.json is empty");
            if (d.grid == null || d.heights == null || d.bounds == null)
                throw new InvalidDataException("world.json is missing grid/heights/bounds");
            if (d.grid.width < 2 || d.grid.height < 2
                || d.heights.Length < d.grid.width * d.grid.height)
                throw new InvalidDataException("world.json heights don't match the grid size");
            if (d.vegetation == null || d.vegetation.Length < d.heights.Length)
                d.vegetation = new float[d.heights.Length];
        }

        // Normalize user input to "http[s]://host:port" (host:port, http://host:port, host?, host:port/x,
        // http://host:port/?x=1 all map to the same key). Throws FormatException when bad.
        public static string NormalizeAddress(string input)
        {
            // Only the http base is returned; the websocket URL from the same parse is discarded,
            // and the error text is used only when parsing fails.
            string http, ws, error;
            if (!TryNormalizeAddress(input, out http, out ws, out error)) throw new FormatException(error);
            return http;
        }

        // The websocket URL for a normalized http base ("http://host:port" -> "ws://host:port/ws").
        public static string ToWebSocketUrl(string httpBase)
        {
            // Path, query and userinfo are dropped; Uri.Port supplies the scheme's default when
            // the base has no port.
            Uri u = new Uri(httpBase);
            string scheme = u.Scheme == "https" ? "wss" : "ws";
            return scheme + "://" + u.Host + ":" + u.Port + "/ws";
        }

        /// <summary>
        /// Parses in stages: the scheme, then the authority up to the first '/', '?' or '#', then
        /// host and port. On failure it returns false with error set and both URL outputs left
        /// null.
        /// </summary>
        public static bool TryNormalizeAddress(string input, out string httpBase, out string wsUrl, out string error)
        {
            httpBase = null;
            wsUrl = null;
            error = null;
            string s = (input ?? "").Trim();
            // Empty or null input means the local machine.
            if (s.Length == 0) s = "localhost";
            string scheme = "http";
            int si = s.IndexOf("://", StringComparison.Ordinal);
            if (si >= 0)
            {
                string sc = s.Substring(0, si).ToLowerInvariant();
                // ws and wss are accepted as aliases, so a pasted websocket URL maps to the same
                // http base as its http form.
                switch (sc)
                {
                    case "http":
                    case "ws":
                        scheme = "http";
                        break;
                    case "https":
                    case "wss":
                        scheme = "https";
                        break;
                    default:
                        error = "Unsupported scheme '" + sc + "' (use http:// or https://)";
                        return false;
                }
                s = s.Substring(si + 3);
            }
            int slash = s.IndexOfAny(new char[] { '/', '?', '#' });
            string authority = slash >= 0 ? s.Substring(0, slash) : s;
            // strip optional userinfo ("user@host")
            int at = authority.LastIndexOf('@');
            // LastIndexOf keeps only what follows the final '@', even if the user part itself
            // contains one.
            if (at >= 0) authority = authority.Substring(at + 1);
            if (authority.Length == 0) { error = "Missing host"; return false; }

            string hostPart;
            string portText = null;
            // Bracketed IPv6 such as "[::1]:9000" splits at the closing bracket, and only a ':'
            // directly after it may introduce a port.
            if (authority[0] == '[')
            {
                int rb = authority.IndexOf(']');
                if (rb < 0) { error = "Bad IPv6 address"; return false; }
                hostPart = authority.Substring(0, rb + 1);
                if (rb + 1 < authority.Length)
                {
                    if (authority[rb + 1] != ':') { error = "Bad address"; return false; }
                    portText = authority.Substring(rb + 2);
                }
            }
            else
            {
                int colon = authority.IndexOf(':');
                // Two or more colons without brackets are taken as a bare IPv6 address with no
                // port, so "::1" becomes "[::1]" with the default port.
                if (colon >= 0 && authority.IndexOf(':', colon + 1) >= 0)
                    hostPart = "[" + authority + "]"; // bare IPv6 literal -> bracketed
                else if (colon >= 0)
                {
                    hostPart = authority.Substring(0, colon);
                    portText = authority.Substring(colon + 1);
                }
                else hostPart = authority;
            }
            // Without an explicit port, https uses 443 and http uses GameConfig.DefaultPort, so
            // "host" and "host:" plus that port normalize to the same base.
            int port;
            if (portText != null)
            {
                // Empty port text, as in "host:", fails the parse here as well.
                if (!int.TryParse(portText, out port) || port < 1 || port > 65535)
                { error = "Bad port '" + portText + "'"; return false; }
            }
            else port = (scheme == "https") ? 443 : GameConfig.DefaultPort;
            // Lowercasing makes "Host" and "host" the same key.
            hostPart = hostPart.ToLowerInvariant();
            // Catches inputs such as ":8080" that leave the host empty.
            if (hostPart.Length == 0) { error = "Missing host"; return false; }

            string b = scheme + "://" + hostPart + ":" + port;
            Uri dummy;
            // Final check for hosts that split cleanly but still don't form a valid absolute URI.
            if (!Uri.TryCreate(b, UriKind.Absolute, out dummy)) { error = "Bad address '" + input + "'"; return false; }
            httpBase = b;
            // Uses the same host and port as httpBase, with the scheme mapped http to ws and https
            // to wss.
            wsUrl = (scheme == "https" ? "wss" : "ws") + "://" + hostPart + ":" + port + "/ws";
            return true;
        }

        public static string ServerKey(string httpBase)
        {
            Uri u = new Uri(httpBase);
            return u.Host.ToLowerInvariant() + ":" + u.Port;
        }
    }
}
