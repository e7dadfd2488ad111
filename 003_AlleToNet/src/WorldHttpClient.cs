/*
 * Holds download progress counts and an exception carrying the HTTP status of a failed server
 * request.
 */
using System;
using System.Net.Http;

namespace AlleTo.Net
{
    public struct DownloadProgress
    {
        public long Received;
        public long Total;
        /// <summary>
        /// Returns -1 when the total is unknown; otherwise capped at 1.
        /// </summary>
        public float Fraction => Total > 0 ? Math.Min(1f, (float)Received / Total) : -1f;
    }

    public sealed class ServerHttpException : Exception
    {
        public readonly int StatusCode;
        public ServerHttpException(string url, int statusCode) : base(url + ": HTTP " + statusCode) { StatusCode = statusCode; }
    }
}
