/*
 * Turns JSON text from the server into typed message objects, and turns outgoing objects into
 * JSON. Decode parses the text, reads its "t" key, picks the matching message class and fills it
 * through a reader that has a lenient int converter, then copies the key onto the result's t
 * field. Unparseable text, an unknown or missing key, and the JSON, format and overflow errors
 * caught during conversion give null. Encode uses separate settings that drop null fields, so the
 * converter only affects reading. The message classes are plain field holders whose field names
 * are the JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlleTo.Core;

namespace AlleTo.Net
{
    public sealed class SnapshotMsg : ServerMessage
    {
        public CrossbowState crossbow; public double serverTime;
        public List<PlayerState> players; public List<CreatureState> creatures;
        public List<BagState> bags; public List<VesselState> vessels;
        public List<DeployableState> vesselObjects;
        public List<VesselRider> vesselRiders;
        public VesselRider rider;
    }
    public sealed class CorrectMsg : ServerMessage { public float x,y,z; }
    /// <summary>
    /// The On property is marked JsonIgnore so it is not written as a second key beside on when the
    /// message is encoded.
    /// </summary>
    public sealed class NoclipMsg : ServerMessage { public bool on; [JsonIgnore] public bool On => on; }
    public sealed class TreeStatesMsg : ServerMessage { public List<TreeState> trees; }
    public sealed class TreeUpdateMsg : ServerMessage { public TreeState tree; public string by; }
    public sealed class StructuresMsg : ServerMessage { public List<StructureState> list; }
    public sealed class StructurePlacedMsg : ServerMessage { public StructureState s; public string by; }
    public sealed class StructureUpdatedMsg : ServerMessage { public StructureState s; }
    public sealed class BushStatesMsg : ServerMessage { public List<BushState> bushes; }
    public sealed class BushUpdateMsg : ServerMessage { public BushState bush; public string by; }
    public sealed class NodeStatesMsg : ServerMessage { public List<NodeState> nodes; }
    public sealed class NodeUpdateMsg : ServerMessage { public NodeState node; public string by; }
    public sealed class ProjectileMsg : ServerMessage {
        /// <summary>
        /// gravity is nullable, so a message without that key can be told apart from one that sends
        /// 0.
        /// </summary>
        public string id,item,by; public float x,y,z,vx,vy,vz; public float? gravity; public double serverTime;
    }
    public sealed class ProjectileEndMsg : ServerMessage {
        public string id; public float x,y,z; public string hit; public bool broke;
    }
    public sealed class DeployablesMsg : ServerMessage { public List<DeployableState> list; }
    public sealed class DeployablePlacedMsg : ServerMessage { public DeployableState d; public string by; }
    public sealed class DeployableUpdatedMsg : ServerMessage { public DeployableState d; }
    public sealed class DeployableRemovedMsg : ServerMessage { public string id; }
    public sealed class ContainerMsg : ServerMessage { public ContainerView c; }
    public sealed class ContainerClosedMsg : ServerMessage { public string id; }
    public sealed class StructureRemovedMsg : ServerMessage { public string id; public string reason; }
    public sealed class CreatureHitMsg : ServerMessage { public string id,by; public int hp; }
    public sealed class PlayerHitMsg : ServerMessage { public string id,by; public int hp; }
    public sealed class StatsMsg : ServerMessage {
        /// <summary>
        /// oxygen is nullable, so an absent key leaves it null instead of 0; missing non-nullable
        /// stats keep their default of 0.
        /// </summary>
        public int hp,maxHp; public float food,water; public float? oxygen; public float stamina;
    }
    public sealed class DiedMsg : ServerMessage { public string killer; public double respawnAt; }
    public sealed class RespawnMsg : ServerMessage { public float x,y,z; public int hp; }
    public sealed class InventoryMsg : ServerMessage {
        public List<ItemStack> slots; public int selected; public bool? heldLit;
    }
    public sealed class ActionFailedMsg : ServerMessage { public string action,reason; }
    public sealed class ChatMsg : ServerMessage { public string from,name,text; public double serverTime; }
    public sealed class SystemMsg : ServerMessage { public string text; }
    public sealed class PongMsg : ServerMessage { public double time, serverTime; }
    public sealed class ErrorMsg : ServerMessage { public string message; }

    public static class Protocol
    {
        /// <summary>
        /// Used only by Encode: null fields are left out of the output, and NaN or infinite
        /// floating values are written as the type's default instead of as non-standard JSON
        /// tokens.
        /// </summary>
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings {
            NullValueHandling = NullValueHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.DefaultValue
        };

        /// <summary>
        /// Built in the static constructor with the lenient int converter, and passed to every
        /// ToObject call so int fields accept floats, strings, booleans and null.
        /// </summary>
        static readonly JsonSerializer Reader;

        public static string Encode(object msg) => JsonConvert.SerializeObject(msg, Settings);

        public static ServerMessage Decode(string raw)
        {
            JObject obj;
            // Text that is not a JSON object fails here and yields null before any type lookup.
            try { obj = JObject.Parse(raw); }
            catch { return null; }
            // A missing or null t gives a null string, which falls to the default case and yields
            // null.
            string t = (string)obj["t"];
            ServerMessage m;
            try
            {
                // Adding a message kind needs both a class and a case here; the key text must
                // match exactly, including case.
                switch (t)
                {
                    case "roster": m = obj.ToObject<RosterMsg>(Reader); break;
                    case "voice": m = obj.ToObject<VoiceMsg>(Reader); break;
                    case "welcome": m = obj.ToObject<WelcomeMsg>(Reader); break;
                    case "riding": m = obj.ToObject<RidingMsg>(Reader); break;
                    case "snapshot": m = obj.ToObject<SnapshotMsg>(Reader); break;
                    case "correct": m = obj.ToObject<CorrectMsg>(Reader); break;
                    case "noclip": m = obj.ToObject<NoclipMsg>(Reader); break;
                    case "treeStates": m = obj.ToObject<TreeStatesMsg>(Reader); break;
                    case "treeUpdate": m = obj.ToObject<TreeUpdateMsg>(Reader); break;
                    case "structures": m = obj.ToObject<StructuresMsg>(Reader); break;
                    case "structurePlaced": m = obj.ToObject<StructurePlacedMsg>(Reader); break;
                    case "structureUpdated": m = obj.ToObject<StructureUpdatedMsg>(Reader); break;
                    case "bushStates": m = obj.ToObject<BushStatesMsg>(Reader); break;
                    case "bushUpdate": m = obj.ToObject<BushUpdateMsg>(Reader); break;
                    case "nodeStates": m = obj.ToObject<NodeStatesMsg>(Reader); break;
                    case "nodeUpdate": m = obj.ToObject<NodeUpdateMsg>(Reader); break;
                    case "fishing": m = obj.ToObject<FishingMsg>(Reader); break;
                    case "projectile": m = obj.ToObject<ProjectileMsg>(Reader); break;
                    case "projectileEnd": m = obj.ToObject<ProjectileEndMsg>(Reader); break;
                    case "deployables": m = obj.ToObject<DeployablesMsg>(Reader); break;
                    case "deployablePlaced": m = obj.ToObject<DeployablePlacedMsg>(Reader); break;
                    case "deployableUpdated": m = obj.ToObject<DeployableUpdatedMsg>(Reader); break;
                    case "deployableRemoved": m = obj.ToObject<DeployableRemovedMsg>(Reader); break;
                    case "container": m = obj.ToObject<ContainerMsg>(Reader); break;
                    case "containerClosed": m = obj.ToObject<ContainerClosedMsg>(Reader); break;
                    case "structureRemoved": m = obj.ToObject<StructureRemovedMsg>(Reader); break;
                    case "creatureHit": m = obj.ToObject<CreatureHitMsg>(Reader); break;
                    case "playerHit": m = obj.ToObject<PlayerHitMsg>(Reader); break;
                    case "stats": m = obj.ToObject<StatsMsg>(Reader); break;
                    case "died": m = obj.ToObject<DiedMsg>(Reader); break;
                    case "respawn": m = obj.ToObject<RespawnMsg>(Reader); break;
                    case "inventory": m = obj.ToObject<InventoryMsg>(Reader); break;
                    case "actionFailed": m = obj.ToObject<ActionFailedMsg>(Reader); break;
                    case "chat": m = obj.ToObject<ChatMsg>(Reader); break;
                    case "system": m = obj.ToObject<SystemMsg>(Reader); break;
                    case "pong": m = obj.ToObject<PongMsg>(Reader); break;
                    case "error": m = obj.ToObject<ErrorMsg>(Reader); break;
                    // Unrecognized kinds return null instead of throwing.
                    default: return null;
                }
            }
            catch (JsonException) { return null; }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }
            // Stores the kind string on the message so callers can dispatch on it without the
            // JSON.
            if (m != null) m.t = t;
            return m;
        }

        /// <summary>
        /// Runs after the Settings initializer; Reader gets fresh settings, so it does not share
        /// Settings' null and float handling.
        /// </summary>
        static Protocol()
        {
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new LenientIntConverter());
            Reader = JsonSerializer.Create(settings);
        }

        /// <summary>
        /// Reads JSON values into int fields without failing on loosely typed numbers; CanWrite is
        /// false, so the serializer never asks it to write.
        /// </summary>
        sealed class LenientIntConverter : JsonConverter
        {
            public override bool CanWrite => false;

            /// <summary>
            /// Matches only int exactly, so fields of other numeric types use the serializer's
            /// normal handling.
            /// </summary>
            public override bool CanConvert(Type objectType) => objectType == typeof(int);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                switch (reader.TokenType)
                {
                    case JsonToken.Integer:
                        // A long outside int range throws OverflowException here, which Decode
                        // catches.
                        return Convert.ToInt32(reader.Value);
                    case JsonToken.Float:
                        var n = Convert.ToDouble(reader.Value);
                        // NaN becomes 0, infinities and out-of-range values clamp through the next
                        // two checks, and anything else rounds half away from zero, so 2.5 reads
                        // as 3, -2.5 as -3 and 1e12 as int.MaxValue.
                        if (double.IsNaN(n)) return 0;
                        if (n >= int.MaxValue) return int.MaxValue;
                        if (n <= int.MinValue) return int.MinValue;
                        return (int)Math.Round(n, MidpointRounding.AwayFromZero);
                    case JsonToken.Null:
                        // Null reads as 0 rather than failing on a non-nullable int.
                        return 0;
                    case JsonToken.Boolean:
                        // true reads as 1 and false as 0.
                        return (bool)reader.Value ? 1 : 0;
                    case JsonToken.String:
                        // Numeric text is parsed with the invariant culture and rounded away from
                        // zero, so "3.5" reads as 4 whatever the machine's decimal separator; text
                        // that does not parse reads as 0.
                        return double.TryParse(
                            (string)reader.Value,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var parsed)
                            ? (int)Math.Round(parsed, MidpointRounding.AwayFromZero)
                            : 0;
                    default:
                        // Arrays, objects and other tokens throw; this is a JsonException, so
                        // Decode returns null.
                        throw new JsonSerializationException(
                            "Unexpected token " + reader.TokenType + " for int");
                }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                => throw new NotSupportedException();
        }
    }
}
