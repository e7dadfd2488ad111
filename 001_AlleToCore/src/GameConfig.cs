using System.Collections.Generic;

namespace AlleTo.Core
{
    public static class GameConfig
    {
        /// <summary>
        /// Geo maps this real-world point to game origin (0, 0); SpawnX/SpawnZ at 0 put the spawn
        /// on it.
        /// </summary>
        public const double AnchorLat = 38.229242;
        public const double AnchorLon = 15.655088;
        /// <summary>
        /// Geo divides metres by Scale and RealElevation multiplies by it, so one game unit spans
        /// 20 m of real ground.
        /// </summary>
        public const float Scale = 20f;        // metres per game unit
        /// <summary>
        /// Geo.RealElevation takes this as its default sea level.
        /// </summary>
        public const float SeaLevel = 0f;      // y = 0
        public const float SpawnX = 0f;        // game coords
        public const float SpawnZ = 0f;
        public const int ExpansionStageLive = 4;
        public const float StageCenterX = -17.1f;
        public const float StageCenterZ = -17.1f;

        /// <summary>
        /// Area per expansion stage, ascending; eight entries.
        /// </summary>
        public static readonly float[] ExpansionStageSqMiles =
        {
            0.25f, 0.5f, 1f, 2f, 6f, 10f, 100f, 1000f
        };

        public const float CellSize = 64f;
        public const int AoiRadius = 1;
        public const int ProtocolVersion = 12;
        public const int TickRate = 20;
        public const int ClientSendRate = 15;
        /// <summary>
        /// At TickRate 20 a tick is 50 ms, so this delay spans 2.4 ticks.
        /// </summary>
        public const int InterpolationDelayMs = 120;
        public const string WsPath = "/ws";
        public const int DefaultPort = 3000;
        public const float WalkSpeed = 4.5f;
        public const float SprintSpeed = 7.5f;
        public const float SwimSpeed = 2.5f;
        /// <summary>Body centre offset from the eye-height surface line while treading water — only
        /// the head shows above the waterline.</summary>
        public const float WaterFloatOffset = -1.25f;
        /// <summary>Max vertical speed while driving the centre toward its resting line (u/s).</summary>
        public const float WaterVerticalSpeed = 2f;
        public const float WaterDrag = 5f;
        /// <summary>Slow natural rise when the player is neutral in the water (units/s).</summary>
        public const float WaterPassiveRiseSpeed = 0.35f;
        /// <summary>Breath in seconds while submerged.</summary>
        public const float OxygenSeconds = 60f;
        /// <summary>Breath recovered per second while breathing air.</summary>
        public const float OxygenRecoveryPerSecond = 12f;
        /// <summary>Player health lost per second once breath is empty.</summary>
        public const float DrowningDamagePerSecond = 10f;
        public const double WaterLoopSeconds = 1000.0;
        public const float WaterGravity = 9.81f;
        public const float WaterWindX = 0.8f;
        public const float WaterWindZ = 0.6f;
        public const float WaterWindStrength = 0.3f;
        public const float JumpVelocity = 6f;
        public const float Gravity = 20f;
        public const float PlayerHeight = 1.8f;
        public const float PlayerRadius = 0.35f;
        /// <summary>Display-name cap.</summary>
        public const int NameMaxLength = 16;
        /// <summary>Below this surface depth the player swims; at/above it they walk the seabed underwater (spec §4.12).</summary>
        public const float SwimDepth = 1.25f;
        /// <summary>Deadlock breaker: while swimming, the head must be at least this far below the
        /// surface for a surface step-up to stick; shallower and the step-up slams down, so walls
        /// always win (small puddle edges still pass).</summary>
        public const float SwimThreshold = 1.4f;
        /// <summary>Body poses (spec §4.1a): ground movement only; airborne and swimming keep the
        /// standing controller.</summary>
        public const string StanceStand = "stand";
        public const string StanceCrouch = "crouch";
        public const string StanceProne = "prone";
        /// <summary>
        /// Holds the same three values IsStance checks; keep both in step when adding a stance.
        /// </summary>
        public static readonly string[] Stances = { StanceStand, StanceCrouch, StanceProne };
        public const float CrouchSpeed = 2.2f;
        public const float ProneSpeed = 0.9f;
        /// <summary>
        /// Tied to PlayerHeight so the standing box and the base height cannot drift apart.
        /// </summary>
        public const float StandHeight = PlayerHeight;
        public const float CrouchHeight = 1.2f;
        public const float ProneHeight = 0.5f;
        /// <summary>Eye height per stance — the first-person camera's contract; feet stay on the
        /// ground, only the body box shrinks.</summary>
        public const float StandEyeHeight = 1.6f;
        public const float CrouchEyeHeight = 1.05f;
        public const float ProneEyeHeight = 0.35f;
        /// <summary>
        /// Exact, case-sensitive match; null or any other string is false.
        /// </summary>
        public static bool IsStance(string stance)
        {
            return stance == StanceStand || stance == StanceCrouch || stance == StanceProne;
        }

        /// <summary>
        /// Null or an unknown stance falls back to standing values, here and in StanceEyeHeight.
        /// </summary>
        public static float StanceHeight(string stance)
        {
            switch (stance)
            {
                case StanceCrouch: return CrouchHeight;
                case StanceProne: return ProneHeight;
                default: return StandHeight;
            }
        }

        public static float StanceEyeHeight(string stance)
        {
            switch (stance)
            {
                case StanceCrouch: return CrouchEyeHeight;
                case StanceProne: return ProneEyeHeight;
                default: return StandEyeHeight;
            }
        }

        public const string TreeSpecies = "aleppo_pine";
        public const int TreeMaxHp = 5;
        public const int TreeWoodPerHit = 1;
        public const int TreeWoodOnFell = 4;
        /// <summary>Fell → seedling regrowth wait (spec §4.13); client growth timing derives from
        /// this one constant.</summary>
        public const int TreeRegrowSeconds = 600;
        public const float TreeHitRange = 3.2f;
        public const int TreeHitCooldownMs = 450;
        /// <summary>
        /// Deployables keeps its own double 0.35 for trunk clearance; change both together.
        /// </summary>
        public const float TreeTrunkRadius = 0.35f;
        /// <summary>Unarmed melee damage.</summary>
        public const int FistDamage = 4;
        /// <summary>Unarmed reach; a weapon item's <c>reach</c> overrides it per item.</summary>
        public const float MeleeRange = 2.6f;
        public const int SwingCooldownMs = 450;

        public const int PlayerMaxHp = 100;
        public const float PvpDamageMultiplier = 0.25f;
        public const int RespawnSeconds = 5;
        /// <summary>Out of combat (no damage taken/dealt) this long → regen starts (spec §4.9).</summary>
        public const int RegenDelaySeconds = 10;
        /// <summary>Fraction of maxHP regenerated per second once regen is live.</summary>
        public const double RegenPerSecond = 0.05 / 15.0;

        /// <summary>Corpses despawn this long after death (spec §4.9).</summary>
        public const int BagLifetimeSeconds = 900;
        public const float LootRange = 3f;

        public const int InventoryHotbarSlots = 10;
        public const int InventoryBackpackSlots = 30;
        /// <summary>Equipment panel slots (spec §4.24): hotbar 0–9, backpack 10–39, then armour.</summary>
        public const int InventoryEquipStart = 40;
        public const int InventoryEquipSlots = 4;
        /// <summary>
        /// 44 = 10 hotbar + 30 backpack + 4 equipment. InventoryEquipStart (40) and the EquipSlot
        /// indices rest on the same sum.
        /// </summary>
        public const int InventoryTotalSlots = 44;
        /// <summary>
        /// Head to feet run 40..43, i.e. InventoryEquipStart + 0..3.
        /// </summary>
        public const int EquipSlotHead = 40;
        public const int EquipSlotChest = 41;
        public const int EquipSlotLegs = 42;
        public const int EquipSlotFeet = 43;

        /// <summary>
        /// Keys match the ArmorSlots names; a slot name missing here has no index.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> EquipSlotIndex =
            new Dictionary<string, int>
            {
                ["head"] = EquipSlotHead,
                ["chest"] = EquipSlotChest,
                ["legs"] = EquipSlotLegs,
                ["feet"] = EquipSlotFeet,
            };

        public static readonly string[] ArmorSlots = { "head", "chest", "legs", "feet" };

        public const float BuildCell = 3f;
        public const float WallHeight = 3f;
        public const float WallThickness = 0.2f;
        public const float CeilingThickness = 0.2f;
        public const float FoundationThickness = 0.5f;
        public const float FoundationClearance = 0.25f;   // foundation bottom this far above the ground; feet step over it
        public const float FoundationMaxSlope = 2f;         // per-tile within-cell max - min
        public const float FoundationMinGround = -0.6f;     // ground below sea minus this → reject (don't pave the seabed)
        public const float FoundationSnapHeight = 2f;       // lenient snap for build points that sit ON a foundation
        public const float BuildReach = 8f;
        public const float BuildEpsilon = 0.05f;            // flush contact / half-cell AABB growth
        public const float StepHeight = 0.6f;               // player steps onto things this high while walking (spec §4.3b)
        public const int FoundationMaxHp = 200;
        public const int WallMaxHp = 100;
        public const int CeilingMaxHp = 80;
        public const int DoorframeMaxHp = 100;
        public const int StoneHpMultiplier = 10;                       // stone tier = wood HP × 10 (spec §4.3a)
        /// <summary>
        /// A material tier multiplies the wood value: a stone wall gets 100 × 10 = 1000 and
        /// reinforced stone 2000. Unknown types give 0 for every material; any other material
        /// string gets wood HP.
        /// </summary>
        public static int StructureMaxHp(string type, string material = null)
        {
            if (material == "reinforced_stone")
            {
                return StructureMaxHp(type) * StoneHpMultiplier * 2;
            }
            if (material == "stone")
            {
                return StructureMaxHp(type) * StoneHpMultiplier;
            }
            switch (type)
            {
                case "foundation": return FoundationMaxHp;
                case "wall": return WallMaxHp;
                case "ceiling": return CeilingMaxHp;
                case "doorframe": return DoorframeMaxHp;
                // Stairs have no named constant; 120 is their wood-tier value.
                case "stairs": return 120;
                default: return 0;
            }
        }

        // Primitive tier (spec §4.14): craft-time sources.
        public const int PrimitiveBarkOnFell = 2;     // per felled pine
        /// <summary>
        /// One soak: 2 hide and 4 bark in, 5 leather out after 600 s.
        /// </summary>
        public const int PrimitiveTanningSeconds = 600;
        public const int PrimitiveTanningHide = 2;        // hide to rack
        public const int PrimitiveTanningBark = 4;        // bark to bag
        public const int PrimitiveTanningLeather = 5;     // leather out
        public const int PrimitiveWorkbenchRange = 4;     // recipes need a deployed bench this close
        public const int PrimitiveTorchSeconds = 300;     // flame until fuel runs out
        public const int PrimitiveTorchLightRadius = 10;
        public const int PrimitiveWaterCapacity = 5;
        public const int PrimitiveWaterDrinkAmount = 25;  // hydration one drink adds, capped at SurvivalMaxWater
        public const int PrimitiveWaterCooldownMs = 1000; // drink cadence per player
        public const double PrimitiveFlintMinSlope = 0.08;

        // Animals (spec §4.15).
        public const float PrimitiveUseRange = 3f;
        public const int PrimitiveBoarCorpseSeconds = 60;      // overrides the 900 s container bag
        public const int PrimitiveResinRegrowSeconds = 120;    // patch refill wait after a tap
        public const int PrimitiveResinTapCooldownMs = 15000;  // production floor (click-macro guard), 15 s per player
        public const int PrimitiveSkinBone = 2;                // rolled per animal kind at death
        public const int PrimitiveSkinSinew = 2;
        public const int PrimitiveSkinFat = 1;
        public const int PrimitiveSkinBladder = 1;

        // Fishing rod (spec §4.27b): the bob lands where the eye ray meets the open sea within reach.
        public const float FishingCastRange = 8f;          // rod reach along the eye ray, metres
        public const float FishingMinDepth = 0.3f;         // ground this far under the line = too shallow
        public const float FishingMoveRange = 1f;          // walk this far from the cast origin and the line parts
        /// <summary>
        /// The bite comes 8 to 12 s after the cast; reeling then takes FishingReelSeconds.
        /// </summary>
        public const float FishingBiteMinSeconds = 8f;
        public const float FishingBiteMaxSeconds = 12f;
        public const float FishingReelSeconds = 5f;

        // Slingshot (spec §4.29): hold to charge, pouch-gated stone.
        public const float SlingChargeSeconds = 1f;     // full pull
        public const float SlingFullDamage = 15f;
        public const float SlingMinSpeed = 10f;
        /// <summary>
        /// Launch speed spans 10 to 30 across the charge.
        /// </summary>
        public const float SlingMaxSpeed = 30f;         // full draw
        public const float SlingStaminaCost = 10f;      // charge start, pays owner stamina
        public const float SlingMinCharge = 0.1f;       // a real pull before it flies
        public const float SlingMaxDrawSeconds = 30f;   // held past this, the string snaps
        public const int SlingCooldownMs = 1000;        // fire-to-fire per shooter

        // Crossbow (spec §4.28b).
        public const float CrossbowReloadSeconds = 1.5f;    // reload-to-readiness per shooter
        public const float CrossbowGravity = 10f;
        public const float CrossbowMaxFlightSeconds = 12f;
        public const float CrossbowFullDamage = 45f;

        // Bow.
        public const float BowChargeSeconds = 1f;
        public const float BowFullDamage = 25f;
        public const float BowMinSpeed = 16.970562f;
        public const float BowMaxFlightSeconds = 6f;
        public const float BowMaxSpeed = 63.63961f;
        public const float BowStaminaCost = 10f;
        public const int BowCooldownMs = 800;
        public const float BowMinCharge = 0.1f;
        public const float BowMaxDrawSeconds = 30f;
        public const float BowBreakChance = 0.5f;

        // Survival stats (spec §4.26).
        public const float SurvivalMaxFood = 100f;
        public const float SurvivalMaxWater = 100f;
        /// <summary>
        /// At 0.2 per minute a full 100 food lasts 500 min.
        /// </summary>
        public const double SurvivalFoodDrainPerMinute = 0.2;
        /// <summary>
        /// 20 per hour, so a full 100 water lasts 300 min.
        /// </summary>
        public const double SurvivalWaterDrainPerMinute = 20.0 / 60.0;
        /// <summary>
        /// At 0.1 per second, PlayerMaxHp 100 runs out in 1000 s.
        /// </summary>
        public const double SurvivalStarvingDamagePerSecond = 0.1;
        public const float SurvivalRegenMinFood = 20f;
        public const float SurvivalRegenMinWater = 20f;
        public const float SurvivalDrinkAmount = 20f;
        public const int SurvivalDrinkCooldownMs = 700;
        public const float SurvivalDrinkRange = 2.5f;

        // Thrown rocks.
        public const float ThrowMinSpeed = 12f;
        public const float ThrowMaxSpeed = 26f;
        public const float ThrowChargeSeconds = 0.8f;
        public const float ThrowGravity = 20f;
        public const float ThrowRadius = 0.12f;
        public const float ThrowMaxFlightSeconds = 4f;
        public const float ThrowBreakChance = 0.2f;
        public const float ThrowStaminaCost = 10f;
        public const int ThrowCooldownMs = 900;

        // Stamina.
        public const float StaminaMax = 200f;
        /// <summary>
        /// A full 200 bar covers 400 units of sprinting, about 53 s at SprintSpeed 7.5.
        /// </summary>
        public const float StaminaSprintCostPerMeter = 0.5f;
        public const float StaminaSwingCost = 5f;
        /// <summary>
        /// At 10 per second an empty bar refills in 20 s, once the 1000 ms delay has passed.
        /// </summary>
        public const float StaminaRegenPerSecond = 10f;
        public const int StaminaRegenDelayMs = 1000;
        /// <summary>Exhausted players recover to this before sprint unlocks (spec §4.8).</summary>
        public const float StaminaResumeAt = 15f;

        // Slope walking (spec §4.3c).
        public const float StaminaClimbCostPerMeter = 1f;
        public const float StaminaDownhillMultiplier = 0.5f;
        public const float StaminaDownhillMinGrade = 0.03f;

        // Bushes (spec §4.16).
        public const float BushHarvestRange = 2.6f;
        public const int BushFiberPerHarvest = 3;
        public const int BushBerriesPerHarvest = 2;
        public const int BushRegrowSeconds = 180;
        public const int BushCooldownMs = 600;

        // Deployables (spec §4.15c/§4.17/§4.19): hand-placed standalones, not network structures.
        public const float DoorWidth = 1.2f;         // clear passage of an open hinged door
        public const float DoorHeight = 2.3f;
        public const float DoorUseRange = 3f;
        /// <summary>Placement footprint centers must sit within this of the player.</summary>
        public const float DeployReach = 5f;
        /// <summary>Ground slope (horizontal rise over run) a deployable may not exceed.</summary>
        public const float DeployMaxSlope = 0.8f;
        /// <summary>
        /// Default for DeployableDef.UseRange; the workbench overrides it with 4.
        /// </summary>
        public const float DeployUseRange = 3f;      // default use/open range

        /// <summary>Only logs burn (spec §4.17): seconds of fire per log.</summary>
        public const int CampfireSecondsPerFuel = 60;
        /// <summary>Cooking duration per fish or meat (spec §4.17).</summary>
        public const int CampfireCookSeconds = 60;
        /// <summary>Terrain drapes a soft warm glow around a lit campfire.</summary>
        public const float CampfireLightRadius = 12f;

        /// <summary>Furnace (spec §4.17d): logs burn like the campfire's.</summary>
        public const int FurnaceSecondsPerFuel = 60;
        public const int FurnaceSmeltSeconds = 30;
        /// <summary>Smelting recipes need the furnace inside the crafter's reach (crafting §4.14b).</summary>
        public const float FurnaceCraftRange = 4.0f;
        public const float FurnaceLightRadius = 8f;

        /// <summary>Sleeping-bag respawn cooldown (spec §4.19).</summary>
        public const int SleepingBagRespawnCooldownSeconds = 120;

        /// <summary>Armor damage reduction per equipped piece (spec §4.24): 12.5/25/37.5/50%.</summary>
        public const double ArmorDamageReductionPerPiece = 0.125;
        /// <summary>Armor speed penalty per equipped piece (spec §4.24): 1.25/2.5/3.75/5%.</summary>
        public const double ArmorSpeedPenaltyPerPiece = 0.0125;
        /// <summary>
        /// Floors for the damage and speed multipliers. Four pieces at the per-piece constants
        /// reach 1 − 4 × 0.125 = 0.5 and 1 − 4 × 0.0125 = 0.95, both above these floors.
        /// </summary>
        public const double ArmorMinDamageMultiplier = 0.2;
        public const double ArmorMinSpeedMultiplier = 0.5;

        /// <summary>Day-night cycle (spec §4.22): length of one in-game day in real minutes.</summary>
        public const double DayLengthMinutes = 60.0;
        /// <summary>Noon shift: added (mod 1) to a raw day fraction.</summary>
        public const double DayOffset = 0.30;
        /// <summary>Sunrise and sunset as day fractions (05:00 / 20:30).</summary>
        public const double DaySunrise = 5.0 / 24.0;
        /// <summary>
        /// Sunrise is 0.2083 and sunset 0.8542. DayNight.Daylight ramps 45 min either side of each,
        /// so full light runs from 05:45 to 19:45.
        /// </summary>
        public const double DaySunset = 20.5 / 24.0;
        /// <summary>
        /// DayFractionD always returns this. 0.79 reads 18:57 on the clock, in full daylight about
        /// 47 min before the sunset ramp begins.
        /// </summary>
        public const double DayTestFixedFraction = 0.79;

        /// <summary>Global chat (spec §4.23): bubble and scrollback cap, and the server-side
        /// per-player floor between broadcasts (light spam rails, not moderation).</summary>
        public const int ChatMaxLength = 200;
        /// <summary>
        /// At most two broadcasts per second per player.
        /// </summary>
        public const int ChatMinIntervalMs = 500;

        /// <summary>Animal species tuning (spec §4.15).</summary>
        public sealed class CreatureSpec
        {
            public string Habitat;                 // "land" | "water"
            public int Count;
            public int MaxHp;
            /// <summary>
            /// FleeRadius 0 means the species never flees (wolf, bear, goat).
            /// </summary>
            public float WalkSpeed, FleeSpeed, FleeRadius, HitRange;
            public int RespawnSeconds;
            public string DisplayName;
            public string Temperament;             // "passive" | "neutral" | "aggressive" for the client badge
            public float AggroRadius;              // >0 → player entering this radius draws a strike without stimulus
            public Dictionary<string, int> Drops;  // stackId → count, rolled at death into the corpse bag
            // Melee (spec §4.28c): damage applied per attack swing against combatant targets; species
            // without the flag keep flee-only behaviour.
            public bool Attacks;
            public int AttackDamage;
            public float AttackRange;
            public int AttackCooldownMs;           // per-animal swing rhythm
            // Chase tuning (spec §4.28 step 3) — which species chase is DATA, not a species-name check in the sim:
            public float ChaseSpeed;
            public float GiveUpDistance;           // drop pursuit past this range from the spawn
            public float FightUntilFraction;       // keep chasing down to this hp fraction (wolf 0.20, bear 0.15)
            public float PackRadius;               // >0 → same-species neighbours within it join on spot
        }

        /// <summary>
        /// Keys are species ids. Fish, deer and hare leave Attacks false, so their attack and chase
        /// fields stay 0. Counts total 87 animals across seven species.
        /// </summary>
        public static readonly Dictionary<string, CreatureSpec> Creatures = new Dictionary<string, CreatureSpec>
        {
            ["boar"] = new CreatureSpec
            {
                Habitat = "land", Count = 8, MaxHp = 60, WalkSpeed = 1.4f, FleeSpeed = 6.0f,
                FleeRadius = 7.0f, HitRange = 3.0f, RespawnSeconds = 180,
                DisplayName = "wild boar", Temperament = "neutral",
                Drops = new Dictionary<string, int> { ["meat"] = 4, ["leather"] = 3 },
                Attacks = true, AttackDamage = 8, AttackRange = 1.7f, AttackCooldownMs = 1200,
                ChaseSpeed = 5.5f, GiveUpDistance = 25f, FightUntilFraction = 0.5f, PackRadius = 15f,
            },
            ["fish"] = new CreatureSpec
            {
                Habitat = "water", Count = 24, MaxHp = 10, WalkSpeed = 1.2f, FleeSpeed = 4.0f,
                FleeRadius = 4.0f, HitRange = 2.5f, RespawnSeconds = 60,
                DisplayName = "fish", Temperament = "passive",
                Drops = new Dictionary<string, int> { ["fish"] = 1 },
            },
            // Wolf and bear: aggressive, never flee (fleeRadius 0), and strike players who come
            // inside their aggro radius.
            ["wolf"] = new CreatureSpec
            {
                Habitat = "land", Count = 8, MaxHp = 70, WalkSpeed = 1.8f, FleeSpeed = 7.0f,
                FleeRadius = 0f, HitRange = 3.0f, RespawnSeconds = 180,
                DisplayName = "wolf", Temperament = "aggressive", AggroRadius = 14f,
                Drops = new Dictionary<string, int> { ["meat"] = 3, ["leather"] = 2 },
                Attacks = true, AttackDamage = 10, AttackRange = 1.6f, AttackCooldownMs = 1100,
                ChaseSpeed = 6.5f, GiveUpDistance = 32f, FightUntilFraction = 0.2f, PackRadius = 16f,
            },
            ["bear"] = new CreatureSpec
            {
                Habitat = "land", Count = 3, MaxHp = 180, WalkSpeed = 1.2f, FleeSpeed = 5.0f,
                FleeRadius = 0f, HitRange = 3.0f, RespawnSeconds = 300,
                DisplayName = "brown bear", Temperament = "aggressive", AggroRadius = 10f,
                Drops = new Dictionary<string, int> { ["meat"] = 8, ["leather"] = 6 },
                Attacks = true, AttackDamage = 20, AttackRange = 2.0f, AttackCooldownMs = 1800,
                ChaseSpeed = 4.8f, GiveUpDistance = 24f, FightUntilFraction = 0.15f, PackRadius = 0f,
            },
            // Deer and hare flee on sight but never aggro; the goat stands its ground and fights back.
            ["deer"] = new CreatureSpec
            {
                Habitat = "land", Count = 14, MaxHp = 45, WalkSpeed = 1.5f, FleeSpeed = 8.0f,
                FleeRadius = 12f, HitRange = 3.0f, RespawnSeconds = 120,
                DisplayName = "deer", Temperament = "passive", AggroRadius = 0f,
                Drops = new Dictionary<string, int> { ["meat"] = 5, ["leather"] = 3 },
            },
            ["hare"] = new CreatureSpec
            {
                Habitat = "land", Count = 20, MaxHp = 15, WalkSpeed = 1.2f, FleeSpeed = 7.0f,
                FleeRadius = 9f, HitRange = 3.0f, RespawnSeconds = 90,
                DisplayName = "hare", Temperament = "passive", AggroRadius = 0f,
                Drops = new Dictionary<string, int> { ["meat"] = 1, ["leather"] = 1 },
            },
            ["goat"] = new CreatureSpec
            {
                Habitat = "land", Count = 10, MaxHp = 50, WalkSpeed = 1.3f, FleeSpeed = 6.0f,
                FleeRadius = 0f, HitRange = 3.0f, RespawnSeconds = 150,
                DisplayName = "wild goat", Temperament = "neutral", AggroRadius = 0f,
                Drops = new Dictionary<string, int> { ["meat"] = 3, ["leather"] = 2 },
                Attacks = true, AttackDamage = 6, AttackRange = 1.5f, AttackCooldownMs = 1400,
                ChaseSpeed = 4.5f, GiveUpDistance = 20f, FightUntilFraction = 0.3f, PackRadius = 0f,
            },
        };
    }
}
