/*
 * Holds the facts gathered when resuming contact: capture tick, recovery and proof flags, foot
 * overlap results, cast geometry, displacement, speed and energy, and the original journey and
 * return-only budget facts. Every scalar except NowUtc is nullable, so an unset value stays
 * distinct from false or zero.
 */
using System;

namespace Norretro.Bridge.Core.Safety
{
    public sealed class NativeResumeContactFacts
    {
        public long? CapturedAtGameTick { get; set; }
        public bool? ExactRecoveryBinding { get; set; }
        public bool? NonGroundNativePremisesProved { get; set; }
        public bool? CurrentSupportReferenceProved { get; set; }
        public bool? FootQueryComplete { get; set; }
        public int? FootOverlapCount { get; set; }
        public bool? AllFootHitsOwned { get; set; }
        public bool? NativeGroundSphereHit { get; set; }
        public bool? StrictPhysicalIdleProved { get; set; }
        public double? CastDistanceMeters { get; set; }
        public double? CastNormalDotUp { get; set; }
        public double? InwardDisplacementMeters { get; set; }
        public double? TangentialDisplacementMeters { get; set; }
        public double? SpeedMetersPerSecond { get; set; }
        public double? CoreEnergyJoules { get; set; }
        public double? PerNativeTickEnergyJoules { get; set; }
        /// <summary>
        /// Unlike the other values, NowUtc has no null state, so an unset instance holds
        /// default(DateTimeOffset).
        /// </summary>
        public DateTimeOffset NowUtc { get; set; }
        public VoyagerLocalActionBudgetFacts OriginalJourney { get; set; }
        public VoyagerReturnOnlyIdleBudgetFacts ReturnOnlyBudget { get; set; }
    }
}
