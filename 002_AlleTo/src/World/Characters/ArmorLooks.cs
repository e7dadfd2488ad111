/*
 * Picks an armor look for a wearable item id. Exact ids are checked first, then the "copper" and
 * "steel" prefixes, with "iron_helmet" grouped with steel. Null or empty gives None.
 */
using UnityEngine;

namespace AlleTo.World.Characters
{
    internal static class ArmorLooks
    {
        // Maps a wearable item id to its armor look.
        public static ArmorLook For(string itemId)
        {
            if (!string.IsNullOrEmpty(itemId))
            {
                switch (itemId)
                {
                    case "mail_shirt": return ArmorLook.Mail;
                    case "woven_trousers": return ArmorLook.Cloth;
                }
                if (itemId.StartsWith("copper"))
                {
                    return ArmorLook.Copper;
                }
                if (itemId.StartsWith("steel") || itemId == "iron_helmet")
                {
                    return ArmorLook.Steel;
                }
                // Any other non-empty id, including unknown ones, falls back to Hide.
                return ArmorLook.Hide;
            }
            return ArmorLook.None;
        }
    }
}
