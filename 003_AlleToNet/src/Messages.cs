/*
 * Declares the public-field data shapes exchanged with the game server as JSON text: world-object
 * state that several messages share, requests the client sends, and messages the client receives.
 * Each client request is a standalone class whose t field is preset to its wire type. Server
 * messages derive from ServerMessage and leave t to be filled when decoded. NetClient.Send passes
 * a request to Protocol.Encode and queues the text. NetClient.Poll runs Protocol.Decode to get a
 * ServerMessage, reads WelcomeMsg and SnapshotMsg for its own bookkeeping, then hands every
 * decoded message to the caller's handler. PingMsg is the only request NetClient builds itself.
 */
using System.Collections.Generic;
using AlleTo.Core;

namespace AlleTo.Net
{
    // ---- shared world objects (mirror types.ts) ------------------------------

    public sealed class CrossbowState
    {
        public int slot;
        public string phase;
        public double readyAt;
    }

    /// <summary>
    /// Reference-typed members such as held, fishing, crossbow, stance and armorItems stay null
    /// until filled, so code that reads a PlayerState must handle their absence.
    /// </summary>
    public sealed class PlayerState
    {
        public string id;
        public string name;
        public string anim;
        public float x;
        public float y;
        public float z;
        public float yaw;
        public int color;
        public int hp;
        /// <summary>Display key of the held item ("axe", "water-bottle"), or null for none.</summary>
        public string held;
        /// <summary>Held light-source state (torch/lantern lit), or null when the held item is not a light.</summary>
        public bool? heldLit;
        public FishingCast fishing;
        public CrossbowState crossbow;
        /// <summary>Count of equipped armor pieces.</summary>
        public int armor;
        /// <summary>Player stance; null/unknown values resolve to standing on the receiving side.</summary>
        public string stance;
        /// <summary>Equipped armor pieces.</summary>
        public List<string> armorItems;
    }

    public sealed class CreatureState
    {
        public string id;
        public string species;
        public string anim;
        public float x;
        public float y;
        public float z;
        public float yaw;
        public int hp;
        /// <summary>Whether this corpse has been skinned; null when the server does not send the field.</summary>
        public bool? skinned;
    }

    /// <summary>
    /// hp and felled are independent fields; nothing in this type sets felled when hp reaches zero.
    /// </summary>
    public sealed class TreeState
    {
        public string id;
        public int hp;
        public bool felled;
    }

    public sealed class BagState
    {
        public string id;
        public float x;
        public float y;
        public float z;
        public string label;
        public string item;
    }

    public static class PlayerAnim
    {
        public const string Idle = "idle";
        public const string Walk = "walk";
        public const string Run = "run";
        public const string Jump = "jump";
        public const string Swim = "swim";
        public const string Chop = "chop";
        public const string Dead = "dead";
        public const string Aim = "aim";
        public const string Throw = "throw";

        /// <summary>
        /// Lists the nine constants above in declaration order, so a new animation constant appears
        /// here only if it is added by hand.
        /// </summary>
        public static readonly string[] All = { Idle, Walk, Run, Jump, Swim, Chop, Dead, Aim, Throw };
    }

    public sealed class BushState
    {
        public string id;
        public bool harvested;
    }

    /// <summary>Addresses an inventory stack: no <c>container</c> names the local inventory.</summary>
    public sealed class SlotRef
    {
        public string container;
        public int slot;

        /// <summary>
        /// Leaves slot at 0 and container null, which addresses slot 0 of the local inventory.
        /// </summary>
        public SlotRef() { }
        /// <summary>
        /// container defaults to null, so new SlotRef(3) means slot 3 of the local inventory, while
        /// new SlotRef(3, id) means slot 3 of the container with that id.
        /// </summary>
        public SlotRef(int slot, string container = null) { this.slot = slot; this.container = container; }
    }

    // ---- client -> server -------------------------------------------------

    public sealed class HelloMsg
    {
        /// <summary>
        /// If the server closes with status 4001, which NetClient names CloseProtocolMismatch, that
        /// close counts as fatal and NetClient stops reconnecting.
        /// </summary>
        public int protocol;
        public string name;
        public string token;
        public string session;
        /// <summary>The appearance wire string authored in the title flow.</summary>
        public string appearance;
        /// <summary>
        /// Every client request presets t like this. NetClient.Send reads a public string field
        /// named t by reflection to raise Sending, so a request without one is still queued but
        /// raises no Sending event.
        /// </summary>
        public string t = "hello";
    }

    public sealed class LaunchVesselMsg
    {
        public int slot;
        public float x;
        public float z;
        public float yaw;
        public string t = "launchVessel";
    }

    public sealed class UseVesselMsg
    {
        public string id;
        /// <summary>&quot;pole&quot; | &quot;sail&quot; | &quot;board&quot; | &quot;disembark&quot;</summary>
        public string action;
        public string t = "useVessel";
    }

    public sealed class MoveOnVesselMsg
    {
        public float x;
        public float z;
        public float yaw;
        public string t = "moveOnVessel";
    }

    public sealed class DriveVesselMsg
    {
        public float sail;
        public float steer;
        /// <summary>True drives the vessel with paddles rather than the sail.</summary>
        public bool paddle;
        public string t = "driveVessel";
    }

    /// <summary>
    /// Server message: t is inherited from ServerMessage with no preset value, and Poll passes the
    /// decoded instance to the caller's handler.
    /// </summary>
    public sealed class RidingMsg : ServerMessage
    {
        public VesselRider rider;
    }

    /// <summary>
    /// StateMsg, MoveOnVesselMsg and DriveVesselMsg are the three types that NetClient.Send leaves
    /// out of the Sending event. It still queues them like any other message.
    /// </summary>
    public sealed class StateMsg
    {
        public int seq;
        public float x;
        public float y;
        public float z;
        public float yaw;
        public string anim;
        public string stance;
        public string t = "state";
    }

    public sealed class HitTreeMsg
    {
        public string id;
        public string t = "hitTree";
    }

    public sealed class TapTreeMsg
    {
        public string id;
        public string t = "tapTree";
    }

    /// <summary>
    /// Requests with only a t field, like this one, carry their whole meaning in the type string.
    /// </summary>
    public sealed class FillWaterskinMsg
    {
        public string t = "fillWaterskin";
    }

    public sealed class DrinkWaterskinMsg
    {
        public string t = "drinkWaterskin";
    }

    public sealed class SkinCreatureMsg
    {
        public string id;
        public string t = "skinCreature";
    }

    public sealed class HitCreatureMsg
    {
        public string id;
        public string t = "hitCreature";
    }

    public sealed class HitPlayerMsg
    {
        public string id;
        public string t = "hitPlayer";
    }

    public sealed class HitVesselMsg
    {
        public string id;
        public string t = "hitVessel";
    }

    public sealed class HitStructureMsg
    {
        public string id;
        public string t = "hitStructure";
    }

    public sealed class RepairStructureMsg
    {
        public string id;
        public string t = "repairStructure";
    }

    public sealed class SelectSlotMsg
    {
        public int slot;
        public string t = "selectSlot";
    }

    public sealed class MoveItemMsg
    {
        public int from;
        public int to;
        public string t = "moveItem";
    }

    public sealed class CraftMsg
    {
        public string recipe;
        public string t = "craft";
    }

    public sealed class PlaceMsg
    {
        public int slot;
        public string type;
        public int gx;
        public int gz;
        /// <summary>&quot;n&quot; | &quot;s&quot; | &quot;e&quot; | &quot;w&quot; for wall pieces; null centre-anchors.</summary>
        public string side;
        /// <summary>World-space y hint (the crosshair) for wall pieces.</summary>
        public float yHint;
        public string t = "place";
    }

    public sealed class DropItemMsg
    {
        public int slot;
        public string t = "dropItem";
    }

    public sealed class LootBagMsg
    {
        public string id;
        public string t = "lootBag";
    }

    public sealed class HarvestBushMsg
    {
        public string id;
        public string t = "harvestBush";
    }

    public sealed class UseNodeMsg
    {
        public string id;
        public string t = "useNode";
    }

    public sealed class HitNodeMsg
    {
        public string id;
        public string t = "hitNode";
    }

    public sealed class ThrowMsg
    {
        public int slot;
        public float dx;
        public float dy;
        public float dz;
        public float charge;
        public string t = "throw";
    }

    public sealed class CastFishingMsg
    {
        public int slot;
        public float x;
        public float z;
        public string t = "castFishing";
    }

    public sealed class ReelFishingMsg
    {
        public string t = "reelFishing";
    }

    public sealed class CancelFishingMsg
    {
        public string t = "cancelFishing";
    }

    /// <summary>
    /// Server message carrying the same FishingCast type that PlayerState.fishing holds.
    /// </summary>
    public sealed class FishingMsg : ServerMessage
    {
        public FishingCast cast;
    }

    public sealed class DrawSlingMsg
    {
        public int slot;
        public string t = "drawSling";
    }

    public sealed class CancelSlingMsg
    {
        public string t = "cancelSling";
    }

    public sealed class ShootSlingMsg
    {
        public int slot;
        public float dx;
        public float dy;
        public float dz;
        public string t = "shootSling";
    }

    public sealed class DrawBowMsg
    {
        public int slot;
        public string t = "drawBow";
    }

    public sealed class CancelBowMsg
    {
        public string t = "cancelBow";
    }

    public sealed class ShootCrossbowMsg
    {
        public int slot;
        public float dx;
        public float dy;
        public float dz;
        public string t = "shootCrossbow";
    }

    public sealed class ShootBowMsg
    {
        public int slot;
        public float dx;
        public float dy;
        public float dz;
        public string t = "shootBow";
    }

    public sealed class UseDoorMsg
    {
        public string id;
        public string t = "useDoor";
    }

    public sealed class DrinkMsg
    {
        public string t = "drink";
    }

    public sealed class EatMsg
    {
        public int slot;
        public string t = "eat";
    }

    public sealed class DeployMsg
    {
        public int slot;
        public float x;
        public float z;
        public float yaw;
        public string vesselId;
        public string t = "deploy";
    }

    public sealed class OpenContainerMsg
    {
        public string id;
        public string t = "openContainer";
    }

    public sealed class CloseContainerMsg
    {
        public string id;
        public string t = "closeContainer";
    }

    public sealed class TransferMsg
    {
        /// <summary>Absent = the local inventory.</summary>
        public SlotRef from;
        /// <summary>
        /// Only from is documented as meaning the local inventory when absent; to is a separate
        /// reference with no default of its own here.
        /// </summary>
        public SlotRef to;
        /// <summary>&quot;transfer&quot; | &quot;split&quot; | &quot;collect&quot; | &quot;spread&quot;</summary>
        public string mode;
        /// <summary>
        /// count, targets and one are nullable or reference-typed, so they stay null unless the
        /// caller sets them for the chosen mode.
        /// </summary>
        public int? count;
        public SlotRef[] targets;
        public bool? one;
        public string t = "transfer";
    }

    public sealed class StartTanningMsg
    {
        /// <summary>World id of the <c>tanning_rack</c> deployable to tan on.</summary>
        public string id;
        public string t = "startTanning";
    }

    public sealed class ToggleFireMsg
    {
        public string id;
        public string t = "toggleFire";
    }

    public sealed class RosterRequestMsg
    {
        /// <summary>
        /// Carries no payload; the t string alone names the request.
        /// </summary>
        public string t = "roster";
    }

    public sealed class VoiceSendMsg
    {
        public string data;
        public string t = "voice";
    }

    // ---- server -> client -------------------------------------------------

    public sealed class OnlinePlayer
    {
        public string id;
        public string name;
    }

    public sealed class RosterMsg : ServerMessage
    {
        public OnlinePlayer[] players;
    }

    public sealed class VoiceMsg : ServerMessage
    {
        public string from;
        public string data;
        public float gain;
    }

    public sealed class ChatSendMsg
    {
        public string text;
        public string t = "chat";
    }

    // ---- client -> server -------------------------------------------------

    public sealed class PingMsg
    {
        /// <summary>
        /// PingLoopAsync fills this with LocalTimeMs when the ping is queued. TryConsumePong
        /// subtracts the pong's time from the current LocalTimeMs to get round-trip time: stamped
        /// at 1000 ms and read at 1060 ms gives 60 ms. It then adds half that to the pong's
        /// serverTime to estimate the clock offset.
        /// </summary>
        public double time;
        public string t = "ping";
    }

    // ---- server -> client -------------------------------------------------

    /// <summary>
    /// Base shape of every server message; <see cref="t"/> is the message type used for dispatch.
    /// </summary>
    public abstract class ServerMessage
    {
        /// <summary>
        /// Poll includes this value in the log line when the handler throws for a message.
        /// Protocol.Decode picks the concrete subclass, which Observe then tests with as-casts.
        /// </summary>
        public string t;
    }

    public sealed class WelcomeMsg : ServerMessage
    {
        /// <summary>
        /// On a WelcomeMsg, Observe sets Welcomed, copies playerId into NetClient.PlayerId and
        /// resets the reconnect attempt count to zero, so the next drop starts backoff again at 1
        /// second.
        /// </summary>
        public string playerId;
        public string token;
        public string name;
        public int color;
        public float x, y, z;
        public float yaw;
        public int hp;
        public int maxHp;
        /// <summary>Server-side survival stats at join time.</summary>
        public float food;
        public float water;
        /// <summary>
        /// Nullable, unlike food, water and stamina, so it can be absent from the payload without
        /// reading as zero.
        /// </summary>
        public float? oxygen;
        public float stamina;
        public List<ItemStack> slots;
        public int selected;
        /// <summary>
        /// If no pong samples exist yet, Observe seeds the clock offset as serverTime minus
        /// LocalTimeMs. For example, serverTime 50000 arriving at local 2000 gives an offset of
        /// 48000, so EstimatedServerTimeMs is usable before the first pong.
        /// </summary>
        public double serverTime;
        public int tickRate;
    }
}
