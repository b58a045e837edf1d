/*
 * Holds the tuning numbers for the beam ability as fields of one static class, CancerTuning, which
 * has no methods and no state beyond these values. Most values are BoplFixedMath.Fix, built by
 * explicit casts from int or double literals and stored as static readonly fields; the others are
 * float or int, as const or static readonly. Callers read the fields directly, and the crater code
 * in the next file reads CraterSearch, CraterRadius and PierceHoleLife. Nothing here checks a
 * value, so any min-below-max order between paired fields holds only because the numbers were
 * typed that way.
 */
namespace MiraVia.Abilities.CancerBeam
{
    // =====================================================================
    //  TUNABLES. Beam, colours, the ring and the explosion tiers all
    //  use these numbers, so adjust them here only.
    // =====================================================================
    internal static class CancerTuning
    {
        // ---- The beam -------------------------------------------------
        public static readonly BoplFixedMath.Fix Cooldown = (BoplFixedMath.Fix)9;
        /// <summary>
        /// TrailLength and ThinBounces are const, so their values are copied into every place that
        /// reads them when that code is compiled. The Fix fields are static readonly instead,
        /// because C# allows const only for built-in types, strings and enums. Those fields are set
        /// once, in textual order, when the class is first touched.
        /// </summary>
        public const float TrailLength = 9f;
        public const int ThinBounces = 3;
        public static readonly BoplFixedMath.Fix ChargeTime = (BoplFixedMath.Fix)3;
        /// <summary>
        /// ThinSpeed and FullSpeed form a thin/full pair, as do ThinHitRadius against HitRadius and
        /// RingReachThin against RingReachFull. In every one of these pairs as typed, the thin
        /// value is the smaller: 40 against 58, 0.22 against 0.7, and 1 against 2.3.
        /// </summary>
        public static readonly BoplFixedMath.Fix ThinSpeed = (BoplFixedMath.Fix)40;
        public static readonly BoplFixedMath.Fix FullSpeed = (BoplFixedMath.Fix)58;
        public static readonly BoplFixedMath.Fix ThinHitRadius = (BoplFixedMath.Fix)0.22;
        public static readonly BoplFixedMath.Fix HitRadius = (BoplFixedMath.Fix)0.7;
        public static readonly BoplFixedMath.Fix RingReachThin = (BoplFixedMath.Fix)1;
        public static readonly BoplFixedMath.Fix RingReachFull = (BoplFixedMath.Fix)2.3;
        public static readonly BoplFixedMath.Fix MaxTravel = (BoplFixedMath.Fix)200;

        public static readonly BoplFixedMath.Fix IceMaxBoost = (BoplFixedMath.Fix)2.6;

        // The slowing field around a charging beam.
        public static readonly BoplFixedMath.Fix AuraMinRadius = (BoplFixedMath.Fix)2.5;
        /// <summary>
        /// As typed, AuraMinRadius 2.5 sits below AuraMaxRadius 6.5 and AuraMinSlow 0.2 below
        /// AuraMaxSlow 0.6. Nothing in this class enforces that order, so an edit that swaps them
        /// is not caught here.
        /// </summary>
        public static readonly BoplFixedMath.Fix AuraMaxRadius = (BoplFixedMath.Fix)6.5;
        public static readonly BoplFixedMath.Fix AuraMinSlow = (BoplFixedMath.Fix)0.2;
        public static readonly BoplFixedMath.Fix AuraMaxSlow = (BoplFixedMath.Fix)0.6;

        // ---- The infection ribbon -------------------------------------
        public static readonly BoplFixedMath.Fix InfectTime = (BoplFixedMath.Fix)32;
        /// <summary>
        /// These three share a scale with InfectTime. ReHitPenalty 8 and DyingTime 8 are each a
        /// quarter of InfectTime 32, and MinRemaining 3 is under a tenth of it.
        /// </summary>
        public static readonly BoplFixedMath.Fix ReHitPenalty = (BoplFixedMath.Fix)8;
        public static readonly BoplFixedMath.Fix MinRemaining = (BoplFixedMath.Fix)3;
        public static readonly BoplFixedMath.Fix DyingTime = (BoplFixedMath.Fix)8;
        public static readonly BoplFixedMath.Fix DyingEndSpeed = (BoplFixedMath.Fix)0.35;
        public static readonly BoplFixedMath.Fix SplitAngle = (BoplFixedMath.Fix)0.38;
        public static readonly BoplFixedMath.Fix ContagionTime = (BoplFixedMath.Fix)20;
        public static readonly BoplFixedMath.Fix ContagionMinProgress = (BoplFixedMath.Fix)0.08;
        public static readonly BoplFixedMath.Fix GrowthTotal = (BoplFixedMath.Fix)0.35;
        public static readonly BoplFixedMath.Fix SpasmMinProgress = (BoplFixedMath.Fix)0.3;
        /// <summary>
        /// SpasmMinGap 2.5 is half of SpasmMaxGap 5. Keep the min field at or below the max field
        /// when changing either, since this class does not order them.
        /// </summary>
        public static readonly BoplFixedMath.Fix SpasmMinGap = (BoplFixedMath.Fix)2.5;
        public static readonly BoplFixedMath.Fix SpasmMaxGap = (BoplFixedMath.Fix)5;
        public static readonly BoplFixedMath.Fix SpasmSpeed = (BoplFixedMath.Fix)17;
        /// <summary>
        /// StainRadius 1.9 is the base stain size for the ribbon. The explosion tiers below each
        /// carry their own radius and life: DirtyBomb 3.5 for 3, Nuke 7 for 7, CollideCloud 5 for 4
        /// and Meltdown 6 for 6.
        /// </summary>
        public static readonly BoplFixedMath.Fix StainRadius = (BoplFixedMath.Fix)1.9;
        public static readonly BoplFixedMath.Fix MitosisScale = (BoplFixedMath.Fix)0.8;
        public static readonly BoplFixedMath.Fix StainLife = (BoplFixedMath.Fix)6;
        public static readonly BoplFixedMath.Fix DirtyBombScale = (BoplFixedMath.Fix)1.6;
        public static readonly BoplFixedMath.Fix DirtyBombRadius = (BoplFixedMath.Fix)3.5;
        public static readonly BoplFixedMath.Fix DirtyBombLife = (BoplFixedMath.Fix)3;
        // Spinner lifecycle.
        public static readonly BoplFixedMath.Fix SpinnerAngularAccel = (BoplFixedMath.Fix)32;
        public static readonly BoplFixedMath.Fix SpinnerMaxAngular = (BoplFixedMath.Fix)16;
        public static readonly BoplFixedMath.Fix SpinnerFlingAngular = (BoplFixedMath.Fix)9;
        public static readonly BoplFixedMath.Fix SpinnerFlingSpeed = (BoplFixedMath.Fix)22;
        // Direct-hit crater search and size.
        public static readonly BoplFixedMath.Fix CraterSearch = (BoplFixedMath.Fix)4.5;
        /// <summary>
        /// The crater code multiplies both CraterSearch and CraterRadius by Fix.Max(One, scale), so
        /// a scale below one never shrinks them. At scale 2 the search reaches 9 and the hole
        /// radius is 2.6. The ground stain then gets 1.5 times the hole radius, which is 3.9 in
        /// that case.
        /// </summary>
        public static readonly BoplFixedMath.Fix CraterRadius = (BoplFixedMath.Fix)1.3;

        public static readonly BoplFixedMath.Fix NukeScale = (BoplFixedMath.Fix)2.4;
        public static readonly BoplFixedMath.Fix NukeRadius = (BoplFixedMath.Fix)7;
        public static readonly BoplFixedMath.Fix NukeLife = (BoplFixedMath.Fix)7;
        public static readonly BoplFixedMath.Fix MineLeakRadius = (BoplFixedMath.Fix)2.6;
        public static readonly BoplFixedMath.Fix MineScale = (BoplFixedMath.Fix)1.5;

        public static readonly BoplFixedMath.Fix SmokeZoneScale = (BoplFixedMath.Fix)1.1;
        public static readonly BoplFixedMath.Fix BlackHoleZoneScale = (BoplFixedMath.Fix)1.6;
        public static readonly BoplFixedMath.Fix BlackHoleZoneLife = (BoplFixedMath.Fix)6;

        // ---- Same-direction annihilation -------------------------------
        public static readonly BoplFixedMath.Fix CollideRadius = (BoplFixedMath.Fix)1.3;
        public static readonly BoplFixedMath.Fix CollideScale = (BoplFixedMath.Fix)1.7;
        public static readonly BoplFixedMath.Fix CollideCloudRadius = (BoplFixedMath.Fix)5;
        public static readonly BoplFixedMath.Fix CollideCloudLife = (BoplFixedMath.Fix)4;

        public static readonly BoplFixedMath.Fix MeltdownRadius = (BoplFixedMath.Fix)6;
        public static readonly BoplFixedMath.Fix MeltdownLife = (BoplFixedMath.Fix)6;

        // ---- Ground hazards --------------------------------------------
        public static readonly BoplFixedMath.Fix SmokeExposureTime = (BoplFixedMath.Fix)3;
        /// <summary>
        /// Fix.One is used here instead of a cast, and the same holds for SickSpikeExposure and
        /// SickCritterExposure. These rates are exactly one in fixed point.
        /// </summary>
        public static readonly BoplFixedMath.Fix SmokeExposureRate = BoplFixedMath.Fix.One;
        public static readonly BoplFixedMath.Fix NebulaExposureRate = (BoplFixedMath.Fix)0.75;
        public static readonly BoplFixedMath.Fix ZoneExposureRate = (BoplFixedMath.Fix)1.25;
        public static readonly BoplFixedMath.Fix SickExposureRate = (BoplFixedMath.Fix)1.2;
        /// <summary>
        /// This is the only field here computed rather than written as a literal. It is a
        /// fixed-point division done once at class initialisation, giving about 0.4615 (3 / 6.5).
        /// Changing either operand changes the rate.
        /// </summary>
        public static readonly BoplFixedMath.Fix ContagionExposureRate = (BoplFixedMath.Fix)3 / (BoplFixedMath.Fix)6.5;
        public static readonly BoplFixedMath.Fix ContagionRadius = (BoplFixedMath.Fix)3;
        public static readonly BoplFixedMath.Fix TentacleExposureRate = (BoplFixedMath.Fix)1.3;
        public static readonly BoplFixedMath.Fix FalloutExposure = (BoplFixedMath.Fix)1.2;
        public static readonly BoplFixedMath.Fix RainExposure = (BoplFixedMath.Fix)0.6;
        public static readonly BoplFixedMath.Fix TeslaExposure = (BoplFixedMath.Fix)1.5;
        public static readonly BoplFixedMath.Fix SmallBoltExposure = (BoplFixedMath.Fix)1.5;

        public static readonly BoplFixedMath.Fix SmokeSlow = (BoplFixedMath.Fix)0.65;

        public static readonly BoplFixedMath.Fix SickSlow = (BoplFixedMath.Fix)0.5;

        public static readonly BoplFixedMath.Fix BlackHolePull = (BoplFixedMath.Fix)55;

        public static readonly BoplFixedMath.Fix SmokeSpreadRate = (BoplFixedMath.Fix)0.07;
        public static readonly BoplFixedMath.Fix SmokeSpreadMax = (BoplFixedMath.Fix)0.6;

        public static readonly BoplFixedMath.Fix SpecialBoltPower = (BoplFixedMath.Fix)0.15;
        /// <summary>
        /// FalloutSpeedMin 12 is below FalloutSpeedMax 20. SickEventGapMin 2.5 and SickEventGapMax
        /// 4 further down follow the same min-below-max pattern, as typed.
        /// </summary>
        public static readonly BoplFixedMath.Fix FalloutSpeedMin = (BoplFixedMath.Fix)12;
        public static readonly BoplFixedMath.Fix FalloutSpeedMax = (BoplFixedMath.Fix)20;
        public static readonly BoplFixedMath.Fix FalloutGravity = (BoplFixedMath.Fix)30;
        public static readonly BoplFixedMath.Fix FalloutStainRadius = (BoplFixedMath.Fix)1.4;
        public static readonly BoplFixedMath.Fix FalloutStainLife = (BoplFixedMath.Fix)7;

        /// <summary>
        /// NukeShockRadius 14 is twice NukeRadius 7 and NukeLife 7. NukeRainWidth 9 and
        /// NukeRainHeight 15 are separate values and do not derive from these.
        /// </summary>
        public static readonly BoplFixedMath.Fix NukeShockRadius = (BoplFixedMath.Fix)14;
        public static readonly BoplFixedMath.Fix NukeShockPower = (BoplFixedMath.Fix)42;
        public static readonly BoplFixedMath.Fix NukeRainTime = (BoplFixedMath.Fix)4;
        public static readonly BoplFixedMath.Fix NukeRainRate = (BoplFixedMath.Fix)14;
        public static readonly BoplFixedMath.Fix NukeRainWidth = (BoplFixedMath.Fix)9;
        public static readonly BoplFixedMath.Fix NukeRainHeight = (BoplFixedMath.Fix)15;
        public static readonly BoplFixedMath.Fix RainSpeed = (BoplFixedMath.Fix)20;

        // Mitosis split.
        public static readonly BoplFixedMath.Fix MitosisDelay = (BoplFixedMath.Fix)0.15;
        public static readonly BoplFixedMath.Fix MitosisSpeed = (BoplFixedMath.Fix)11;

        // Pulsar turning.
        public static readonly BoplFixedMath.Fix PulsarInterval = (BoplFixedMath.Fix)0.8;
        public static readonly BoplFixedMath.Fix PulsarTurn = (BoplFixedMath.Fix)0.7;

        // Ball-lightning bolt.
        public static readonly BoplFixedMath.Fix BallLightningSpeed = (BoplFixedMath.Fix)9;
        public static readonly BoplFixedMath.Fix BallLightningRadius = (BoplFixedMath.Fix)1;
        public static readonly BoplFixedMath.Fix BallLightningStun = (BoplFixedMath.Fix)1;
        public static readonly BoplFixedMath.Fix BallLightningExposure = (BoplFixedMath.Fix)1;
        public static readonly BoplFixedMath.Fix BallLightningCooldown = (BoplFixedMath.Fix)1.8;

        // Arrow stain.
        public static readonly BoplFixedMath.Fix ArrowStainRadius = (BoplFixedMath.Fix)1.1;
        public static readonly BoplFixedMath.Fix ArrowStainLife = (BoplFixedMath.Fix)5;

        public static readonly BoplFixedMath.Fix SickLife = (BoplFixedMath.Fix)12;

        public static readonly BoplFixedMath.Fix SickExposureTime = (BoplFixedMath.Fix)2.5;

        /// <summary>
        /// SickDoubleChance 0.03 and the tentacle chances further down (TentacleKillChance 0.12,
        /// TentacleLashChance 0.3) are all between zero and one as typed.
        /// </summary>
        public static readonly BoplFixedMath.Fix SickDoubleChance = (BoplFixedMath.Fix)0.03;
        public static readonly BoplFixedMath.Fix SickEventGapMin = (BoplFixedMath.Fix)2.5;
        public static readonly BoplFixedMath.Fix SickEventGapMax = (BoplFixedMath.Fix)4;
        public static readonly BoplFixedMath.Fix SickStickySlow = (BoplFixedMath.Fix)0.25;
        public static readonly BoplFixedMath.Fix SickSpikeExposure = BoplFixedMath.Fix.One;
        public static readonly BoplFixedMath.Fix SickSwallowTime = (BoplFixedMath.Fix)1.2;
        public static readonly BoplFixedMath.Fix SickSwallowExposure = (BoplFixedMath.Fix)1.2;
        public static readonly BoplFixedMath.Fix SickCritterExposure = BoplFixedMath.Fix.One;
        public static readonly BoplFixedMath.Fix SickSweatExposure = (BoplFixedMath.Fix)0.5;
        public static readonly BoplFixedMath.Fix SickScreamStun = BoplFixedMath.Fix.One;

        // ---- Supernova: swell, implode, then a clean blast -------------
        public static readonly BoplFixedMath.Fix SupernovaSwell = (BoplFixedMath.Fix)9;
        public static readonly BoplFixedMath.Fix SupernovaImplode = (BoplFixedMath.Fix)1.2;
        public static readonly BoplFixedMath.Fix SupernovaSwellGrowth = (BoplFixedMath.Fix)8;
        public static readonly BoplFixedMath.Fix SupernovaBlastScale = (BoplFixedMath.Fix)1.9;
        public static readonly BoplFixedMath.Fix SupernovaShockSpeed = (BoplFixedMath.Fix)45;
        public static readonly BoplFixedMath.Fix SupernovaShockMax = (BoplFixedMath.Fix)60;
        public static readonly BoplFixedMath.Fix SupernovaPush = (BoplFixedMath.Fix)38;

        // ---- Nebula: a traveling aura zone -----------------------------
        public static readonly BoplFixedMath.Fix NebulaRadius = (BoplFixedMath.Fix)14;
        public static readonly BoplFixedMath.Fix NebulaLife = (BoplFixedMath.Fix)25;
        public static readonly BoplFixedMath.Fix NebulaExposureTime = (BoplFixedMath.Fix)4;

        // ---- Tentacles -------------------------------------------------
        public static readonly BoplFixedMath.Fix WhiteTentacleRange = (BoplFixedMath.Fix)9;
        public static readonly BoplFixedMath.Fix TentacleOwnerGrace = (BoplFixedMath.Fix)2;
        /// <summary>
        /// These arm counts are static readonly ints, not const. Readers load them from the field
        /// at run time, unlike MaxBounces and the other const ints below, whose values are compiled
        /// into their users.
        /// </summary>
        public static readonly int SpikeTentacleArms = 3;
        public static readonly int HoleTentacleArms = 6;
        public static readonly int PlatformTentacleArms = 4;
        public static readonly BoplFixedMath.Fix TentacleRange = (BoplFixedMath.Fix)7;

        // ---- Reactor ---------------------------------------------------
        public static readonly BoplFixedMath.Fix ReactorHeatTime = (BoplFixedMath.Fix)2.5;
        public static readonly BoplFixedMath.Fix ReactorOverheat = (BoplFixedMath.Fix)0.8;
        public static readonly BoplFixedMath.Fix ReactorAccel = (BoplFixedMath.Fix)9;

        // ---- Piercing drills -------------------------------------------
        public static readonly BoplFixedMath.Fix PierceHoleRadius = (BoplFixedMath.Fix)0.95;
        public static readonly BoplFixedMath.Fix PierceArrowScale = (BoplFixedMath.Fix)1.35;
        /// <summary>
        /// PierceHoleLife 25 also sets how long a direct-hit crater lives. The crater code passes
        /// it both as the stain life and as the life of the crater look. Changing it therefore
        /// changes both the drill holes and the craters.
        /// </summary>
        public static readonly BoplFixedMath.Fix PierceHoleLife = (BoplFixedMath.Fix)25;
        public static readonly BoplFixedMath.Fix PierceDrillSpeed = (BoplFixedMath.Fix)2.4;
        public static readonly BoplFixedMath.Fix PierceDrillRefSpeed = (BoplFixedMath.Fix)30;
        /// <summary>
        /// PierceDrillMin 1.2 is below PierceDrillMax 12, and PierceDrillRefSpeed 30 sits between
        /// ThinSpeed 40 and the lower values above. Keep the min field below the max field when
        /// editing.
        /// </summary>
        public static readonly BoplFixedMath.Fix PierceDrillMin = (BoplFixedMath.Fix)1.2;
        public static readonly BoplFixedMath.Fix PierceDrillMax = (BoplFixedMath.Fix)12;

        // ---- Comet: launcher fireball + continuous chemical wake -------
        public static readonly BoplFixedMath.Fix CometLaunchScale = (BoplFixedMath.Fix)0.3;
        public static readonly BoplFixedMath.Fix CometLaunchMax = (BoplFixedMath.Fix)9;
        public static readonly BoplFixedMath.Fix CometThrustTime = (BoplFixedMath.Fix)2.5;
        public static readonly BoplFixedMath.Fix CometThrustAccel = (BoplFixedMath.Fix)30;
        public static readonly BoplFixedMath.Fix CometMaxSpeed = (BoplFixedMath.Fix)34;
        /// <summary>
        /// CometMinSpeed 6 is below CometMaxSpeed 34, as typed. CometLaunchScale 0.3 and
        /// CometLaunchMax 9 are a separate pair.
        /// </summary>
        public static readonly BoplFixedMath.Fix CometMinSpeed = (BoplFixedMath.Fix)6;
        public static readonly BoplFixedMath.Fix CometImpactCloud = (BoplFixedMath.Fix)2.8;

        /// <summary>
        /// These limits are plain const ints. MaxBounces 6 is twice ThinBounces 3.
        /// </summary>
        public const int MaxBounces = 6;
        public const int MaxFamily = 8;
        public const int MaxGeneration = 3;
        public const int FalloutLumps = 7;
        public const int StarburstBolts = 8;

        public const int MeltdownBolts = 6;

        // Tentacle hold.
        public static readonly BoplFixedMath.Fix TentacleReachSpeed = (BoplFixedMath.Fix)30;
        public static readonly BoplFixedMath.Fix TentacleReachMax = (BoplFixedMath.Fix)1.5;
        public static readonly BoplFixedMath.Fix TentacleHold = (BoplFixedMath.Fix)2.2;
        public static readonly BoplFixedMath.Fix TentacleHoldDistance = (BoplFixedMath.Fix)2;
        public static readonly BoplFixedMath.Fix TentacleSqueeze = (BoplFixedMath.Fix)0.35;
        public static readonly BoplFixedMath.Fix TentacleExamine = (BoplFixedMath.Fix)0.8;
        public static readonly BoplFixedMath.Fix PlatformTentacleRange = (BoplFixedMath.Fix)8;
        public static readonly BoplFixedMath.Fix TentacleWindup = (BoplFixedMath.Fix)0.25;
        public static readonly BoplFixedMath.Fix TentacleKillChance = (BoplFixedMath.Fix)0.12;
        public static readonly BoplFixedMath.Fix TentacleThrowSpeed = (BoplFixedMath.Fix)30;
        public static readonly BoplFixedMath.Fix TentacleThrowObjectSpeed = (BoplFixedMath.Fix)34;
        public static readonly BoplFixedMath.Fix TentacleRest = (BoplFixedMath.Fix)0.4;
        public static readonly BoplFixedMath.Fix TentacleLift = (BoplFixedMath.Fix)0.5;
        // Extra slam cycles after a kill throw.
        public static readonly int TentacleSlams = 2;
        public static readonly BoplFixedMath.Fix TentacleSlamUp = (BoplFixedMath.Fix)0.32;
        public static readonly BoplFixedMath.Fix TentacleSlamDown = (BoplFixedMath.Fix)0.12;
        public static readonly BoplFixedMath.Fix TentacleSlamKill = (BoplFixedMath.Fix)0.12;

        // Presses needed to escape a held body.
        public static readonly int TentacleEscapePresses = 6;

        public static readonly BoplFixedMath.Fix TentacleLashChance = (BoplFixedMath.Fix)0.3;
        public static readonly BoplFixedMath.Fix TentacleLashSpeed = (BoplFixedMath.Fix)22;
        public static readonly BoplFixedMath.Fix TentacleBombThrowRange = (BoplFixedMath.Fix)14;
    }
}
