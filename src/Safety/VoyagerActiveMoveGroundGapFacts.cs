/*
 * Holds the facts that an active move is judged on while it stands in a zero-speed gap on the
 * ground; it has no logic of its own.
 */
using System;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Exact active-move premises during the legal zero-speed ground gap.
    /// </summary>
    public sealed class VoyagerActiveMoveGroundGapFacts
    {
        /// <summary>
        /// Defaults to one second unless a caller sets it.
        /// </summary>
        public double StopWallPatienceSeconds { get; set; } = 1.0;
        public bool ExactActiveStrictMove { get; set; }
        public bool NonGroundNativePremisesProved { get; set; }
        /// <summary>
        /// Null leaves the ground-sphere hit unknown, apart from a true or false result.
        /// </summary>
        public bool? GroundSphereHit { get; set; }
        public bool NativeDriftModeObserved { get; set; }
        public bool ControlLeaseOpen { get; set; }
        public bool OriginalWorkWindowOpen { get; set; }
        public double? CoreEnergyJoules { get; set; }
        public double? PerNativeTickEnergyJoules { get; set; }
        public VoyagerLocalActionBudgetFacts OriginalJourney { get; set; }
    }
}
