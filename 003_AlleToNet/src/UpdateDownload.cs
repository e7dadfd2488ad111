/*
 * Downloads an update installer described by a manifest and verifies it before returning its path.
 * Fetch checks the manifest, then streams the response into a new randomly named file while
 * counting bytes and hashing them with SHA-256, and rejects the file if its size or hash differs
 * from the manifest. Any failure or cancellation deletes the partial file and rethrows.
 * CreateClient gives a client with redirects off and a 15 minute timeout.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Core;
using Newtonsoft.Json;

namespace AlleTo.Net
{
    [Serializable] public sealed class UpdateManifest
    {
        public string version;
        public string file;
        public string sha256;
        public long bytes;

        /// <summary>
        /// Accepts only a version that ReleaseVersion.Compare returns non-null for, a file name
        /// built exactly from that version with the platform prefix and extension, a size from 1
        /// byte to 1 GiB (1,073,741,824), and exactly 64 hex digits of hash; \A and \z reject a
        /// trailing newline.
        /// </summary>
        public bool IsValid(bool mac = false)
            => ReleaseVersion.Compare(version,version) != null &&
               file == (mac ? "AlleTo-Mac-"+version+".zip" : "AlleTo-Setup-"+version+".exe")
               && bytes > 0 && bytes <= 1024L * 1024 * 1024 &&
               sha256 != null && Regex.IsMatch(sha256, @"\A[0-9a-fA-F]{64}\z");
        public string DownloadUrl => "https://updates.example/downloads/"+file;
    }

    public static class UpdateDownload
    {
        public static HttpClient CreateClient() =>
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };

        public static async Task<string> Fetch(
            HttpClient client, UpdateManifest manifest, string directory, IProgress<float> progress, CancellationToken token)
        {
            // IsValid is called without the mac flag, so only the .exe file name form passes here.
            if (manifest == null || !manifest.IsValid()) throw new InvalidDataException("Invalid update details. Check for updates again.");
            Directory.CreateDirectory(directory);
            // A fresh GUID name plus FileMode.CreateNew means an existing file is never
            // overwritten.
            string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                using (var response = await client.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != manifest.bytes)
                        throw new InvalidDataException("Update size does not match. Please retry.");
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                    using (var hash = SHA256.Create())
                    {
                        var buffer = new byte[65536];
                        long received = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            received += read;
                            // Stops as soon as the stream exceeds the manifest size, which also
                            // covers replies that send no Content-Length.
                            if (received > manifest.bytes) throw new InvalidDataException("Update is larger than expected.");
                            hash.TransformBlock(buffer, 0, read, null, 0);
                            await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                            // Reports received over expected bytes: 65536 of 1,000,000 gives
                            // 0.065536.
                            progress?.Report((float)received / manifest.bytes);
                        }
                        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        token.ThrowIfCancellationRequested();
                        string actual = BitConverter.ToString(hash.Hash).Replace("-", "");
                        // The count check catches a stream that ended short; BitConverter yields
                        // uppercase hex, so the comparison ignores case.
                        if (received != manifest.bytes || !string.Equals(actual, manifest.sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Update verification failed. Please retry.");
                    }
                }
                // Reached only after the using blocks have closed the file.
                return path;
            }
            catch
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                throw;
            }
        }
    }
}
