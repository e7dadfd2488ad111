/*
 * Keeps the display name, last server and one resume token per server in PlayerPrefs, and every
 * setter saves at once. Token keys take a different prefix under auto-play, so dev tokens and
 * player tokens never share a key. ImportLegacySettings runs first from Bootstrap.Awake on Windows
 * and copies matching values from an older registry key into PlayerPrefs, never overwriting a key
 * already present. GetToken falls back to the previous official server's token when the default
 * server has none.
 */
using System.Runtime.InteropServices;
using AlleTo.Core;
using AlleTo.Net;
using UnityEngine;

namespace AlleTo.Game
{
    /// <summary>
    /// Persisted client settings: the display name, the last server, and one resume token per server.
    /// </summary>
    public static class ClientPrefs
    {
        /// <summary>The production server.</summary>
        public const string DefaultServer = "https://play.example";

        /// <summary>
        /// Read only by GetToken as the fallback for the default server's token.
        /// </summary>
        private const string PreviousOfficialServer =
            "https://previous-server.example";

        private const string NameKey = "strait.name";
        private const string ServerKey = "strait.server";
        /// <summary>
        /// Evaluated on every access; e.g. server key k maps to "strait.devtoken.k" under auto-play
        /// and "strait.token.k" otherwise.
        /// </summary>
        private static string TokenPrefix => DevOptions.AutoPlay
            ? "strait.devtoken."
            : "strait.token.";

        // ---- Legacy Win32 registry import ---------------------------------
        // An older build stored these PlayerPrefs keys under a registry key in HKEY_CURRENT_USER
        // as "<key>_h<hash>" values. Each value not yet present in PlayerPrefs is copied over
        // once, so the old name, last server, and per-server resume tokens carry over.
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(System.IntPtr key, string subKey, uint options, uint access, out System.IntPtr result);

        [DllImport("advapi32.dll", EntryPoint = "RegEnumValueW", CharSet = CharSet.Unicode)]
        private static extern int RegEnumValue(System.IntPtr key, uint index, System.Text.StringBuilder name, ref uint nameLength, System.IntPtr reserved, out uint type, byte[] data, ref uint dataLength);

        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
        private static extern int RegCloseKey(System.IntPtr key);
        public static void ImportLegacySettings()
        {
            var key = System.IntPtr.Zero;
            // 0x80000001 is HKEY_CURRENT_USER and 0x20019 is KEY_READ; off Windows, or if the key
            // cannot be opened, nothing is imported.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                || RegOpenKeyEx(new System.IntPtr(unchecked((int)0x80000001)), "Software\\Strait\\Strait", 0, 0x20019, out key) != 0)
            {
                return;
            }
            try
            {
                for (var index = 0u; ; index++)
                {
                    // Fresh buffers each pass, because nameLength and dataLength are in/out and
                    // shrink to the size of the last value read.
                    var name = new System.Text.StringBuilder(1024);
                    var nameLength = 1024u;
                    var dataLength = 16384u;
                    var data = new byte[dataLength];
                    var status = RegEnumValue(key, index, name, ref nameLength, System.IntPtr.Zero, out var type, data, ref dataLength);
                    // 259 is ERROR_NO_MORE_ITEMS: the index has passed the last value.
                    if (status == 259)
                    {
                        break;
                    }
                    // 234 is ERROR_MORE_DATA: a name or data too large for the buffers, so that
                    // value is skipped and the next index tried.
                    if (status == 234)
                    {
                        continue;
                    }
                    if (status != 0)
                    {
                        break;
                    }
                    var text = name.ToString();
                    // The last "_h" is used, so "strait.name_h12345" yields "strait.name" even if
                    // the key contains "_h" earlier.
                    var suffix = text.LastIndexOf("_h", System.StringComparison.Ordinal);
                    if (suffix < 0)
                    {
                        continue;
                    }
                    var prefsKey = text.Substring(0, suffix);
                    if (!prefsKey.StartsWith("strait.", System.StringComparison.Ordinal)
                        || PlayerPrefs.HasKey(prefsKey))
                    {
                        continue;
                    }
                    // Type 3 is REG_BINARY decoded as UTF-8, type 1 is REG_SZ decoded as UTF-16,
                    // and type 4 is REG_DWORD taken only at exactly four bytes; other types are
                    // ignored and trailing NULs are trimmed.
                    if (type == 3)
                    {
                        PlayerPrefs.SetString(prefsKey, System.Text.Encoding.UTF8.GetString(data, 0, (int)dataLength).TrimEnd('\0'));
                    }
                    else if (type == 1)
                    {
                        PlayerPrefs.SetString(prefsKey, System.Text.Encoding.Unicode.GetString(data, 0, (int)dataLength).TrimEnd('\0'));
                    }
                    else if (type == 4 && dataLength == sizeof(int))
                    {
                        PlayerPrefs.SetInt(prefsKey, System.BitConverter.ToInt32(data, 0));
                    }
                }
                // One save after the loop; the registry key is closed in finally even if
                // enumeration throws.
                PlayerPrefs.Save();
            }
            finally
            {
                RegCloseKey(key);
            }
        }

        /// <summary>The display name last used; seeds the name field but never grants any access.</summary>
        public static string Name
        {
            // An unset name reads as an empty string.
            get => PlayerPrefs.GetString(NameKey, "");
            set { PlayerPrefs.SetString(NameKey, value ?? ""); PlayerPrefs.Save(); }
        }

        /// <summary>The last server used, or the production server on first run.</summary>
        public static string Server
        {
            get
            {
                var value = PlayerPrefs.GetString(ServerKey, DefaultServer);
                // An empty stored value, as left by setting null, also reads as the default
                // server.
                return !string.IsNullOrEmpty(value) ? value : DefaultServer;
            }
            set { PlayerPrefs.SetString(ServerKey, value ?? ""); PlayerPrefs.Save(); }
        }

        public static string GetToken(string serverKey)
        {
            var token = PlayerPrefs.GetString(TokenPrefix + serverKey, "");
            // Keys compare as WorldClient.ServerKey values; the result is empty when neither key
            // holds a token.
            if (string.IsNullOrEmpty(token) && serverKey == WorldClient.ServerKey(DefaultServer))
            {
                token = PlayerPrefs.GetString(TokenPrefix + WorldClient.ServerKey(PreviousOfficialServer), "");
            }
            return token;
        }

        public static void SetToken(string serverKey, string token)
        {
            // A null token is stored as empty, which GetToken treats as missing.
            PlayerPrefs.SetString(TokenPrefix + serverKey, token ?? "");
            PlayerPrefs.Save();
        }
    }
}
