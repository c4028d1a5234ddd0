/*
 * Runtime facts for a stopped return through space: energy figures and margins, star ids, ticks,
 * times and leases, warper counts, binding and observer flags, and the warp state. They are plain
 * values gathered in one place; nothing here compares them.
 */
namespace Norretro.Bridge.Core.Safety
{
    using System;

    public sealed class StoppedSpaceReturnRuntimeFacts
    {
        public double Core { get; set; }
        /// <summary>
        /// Nullable while HomeStar is a plain int, so an unknown current star stays distinct from
        /// star zero.
        /// </summary>
        public int? CurrentStar { get; set; }
        public long CurrentTick { get; set; }
        public DateTimeOffset? Deadline { get; set; }
        public bool ExactNativeBinding { get; set; }
        public bool ExactOriginalLedger { get; set; }
        public bool ExactSourceQuarantine { get; set; }
        public int HomeStar { get; set; }
        public double LoadedControlMargin { get; set; }
        public double LoadedEnergy { get; set; }
        public long MaximumTicks { get; set; }
        public string MovementState { get; set; }
        public bool NativeControlAvailable { get; set; }
        public bool NativeObserverBound { get; set; }
        public double NextTickUpper { get; set; }
        public DateTimeOffset Now { get; set; }
        public DateTimeOffset ObservationLease { get; set; }
        public bool PlayerOrderAbsentOrOwned { get; set; }
        public long SourceTick { get; set; }
        public int StartingWarpers { get; set; }
        public int StoredWarpers { get; set; }
        /// <summary>
        /// WarpCommand and Warping are nullable here, whereas NativeSpaceTransitSnapshot holds them
        /// as plain bools, so a fact set can mark them unknown.
        /// </summary>
        public bool? WarpCommand { get; set; }
        public float WarpState { get; set; }
        public bool? Warping { get; set; }
        public double WithdrawalFloor { get; set; }
    }
}
