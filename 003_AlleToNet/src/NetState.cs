/*
 * Lists the three states a network connection moves between.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Newtonsoft.Json;

namespace AlleTo.Net
{
    public enum NetState { Disconnected, Connecting, Connected }
}
