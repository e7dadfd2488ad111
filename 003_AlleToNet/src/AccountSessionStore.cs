/*
 * Keeps one sign-in session per server in a JSON file under the user's local application data
 * folder. Load, Save and Clear each read the whole file anew, and Save and Clear write it back
 * whole, so nothing is held in memory between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace AlleTo.Net
{
    /// <summary>
    /// The saved sign-in of this PC: one session per server, keyed by WorldClient.ServerKey so
    /// "https://game.example" and "https://game.example:443" name the same entry.
    /// </summary>
    public static class AccountSessionStore
    {
        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlleTo", "account-sessions.json");

        public static string Load(string server)
        {
            // A server with no saved entry gives null, and so does an unreadable file, because
            // Read turns that into an empty map.
            return Read().TryGetValue(WorldClient.ServerKey(server), out string session) ? session : null;
        }

        public static void Save(string server, string session)
        {
            var entries = Read();
            entries[WorldClient.ServerKey(server)] = session;
            Write(entries);
        }

        public static void Clear(string server)
        {
            var entries = Read();
            // Only removing a key that was there rewrites the file, so clearing an unsaved server
            // leaves the file as it was, or absent.
            if (entries.Remove(WorldClient.ServerKey(server))) Write(entries);
        }

        private static Dictionary<string, string> Read()
        {
            // A missing or unreadable file means nothing is saved.
            try { return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>(); }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException) { return new Dictionary<string, string>(); }
        }

        private static void Write(Dictionary<string, string> entries)
        {
            // The AlleTo folder may not exist yet on a first save. Creating it does nothing when
            // it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(entries));
        }
    }
}
