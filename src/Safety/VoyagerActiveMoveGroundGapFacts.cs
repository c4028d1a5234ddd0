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
        /// Observe rejects values outside 1 to 5 seconds through OriginalBudgetAllows.
        /// </summary>
        public double StopWallPatienceSeconds { get; set; } = 1.0;
        public bool ExactActiveStrictMove { get; set; }
        public bool NonGroundNativePremisesProved { get; set; }
        /// <summary>
        /// Null means not observed, and Observe rejects it.
        /// </summary>
        public bool? GroundSphereHit { get; set; }
        public bool NativeDriftModeObserved { get; set; }
        public bool ControlLeaseOpen { get; set; }
        public bool OriginalWorkWindowOpen { get; set; }
        public double? CoreEnergyJoules { get; set; }
        public double? PerNativeTickEnergyJoules { get; set; }
        public VoyagerLocalActionBudgetFacts OriginalJourney { get; set; }
    }

    /// <summary>
    /// Time-based continuation for a strict move through the native
    /// zero-speed ground gap.
    /// </summary>
    public sealed class VoyagerActiveMoveGroundGapPolicy
    {
        public const double MaximumStopWallPatienceSeconds = 5.0;
        /// <summary>
        /// Returns null for non-finite, non-positive, or above-0.25 s steps. For example, 0.02 s
        /// gives 1 + ceil(0.26) = 2 s, and 0.25 s gives 1 + ceil(3.25) = 5 s, which is the cap.
        /// </summary>
        public static double? StopWallPatience(double nativeFixedDeltaSeconds)
        {
            if (!Finite(nativeFixedDeltaSeconds)
                || nativeFixedDeltaSeconds <= 0
                || nativeFixedDeltaSeconds > 0.25)
                return null;
            // This bound sits just above 1/60 s, so a 60 Hz step gets 1 s.
            if (nativeFixedDeltaSeconds <= 0.016667666666666667)
                return 1.0;
            return Math.Min(
                MaximumStopWallPatienceSeconds,
                1.0 + Math.Ceiling(13.0 * nativeFixedDeltaSeconds));
        }

        public long LastObservedGameTick { get; private set; }
        public long? GapStartedGameTick { get; private set; }
        public bool StopLatched { get; private set; }
        public bool Rejected { get; private set; }
        public string BlockerCode { get; private set; }

        /// <summary>
        /// The first observed tick must be this value plus one, unless the vessel is grounded with
        /// no gap open.
        /// </summary>
        public VoyagerActiveMoveGroundGapPolicy(long strictStartedGameTick)
        {
            if (strictStartedGameTick < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(strictStartedGameTick));
            LastObservedGameTick = strictStartedGameTick;
        }

        public VoyagerMoveGroundGapStep Observe(
            VoyagerActiveMoveGroundGapFacts facts)
        {
            // Rejection and stop are latched, so later facts cannot undo them.
            if (Rejected) return VoyagerMoveGroundGapStep.Rejected;
            if (StopLatched) return VoyagerMoveGroundGapStep.Stop;
            if (facts == null || !facts.ExactActiveStrictMove
                || !facts.NonGroundNativePremisesProved
                || !facts.ControlLeaseOpen
                || facts.OriginalJourney == null
                || !facts.GroundSphereHit.HasValue)
                return Reject("voyager_move_ground_gap_native_premises_unproved");

            var tick = facts.OriginalJourney.CurrentGameTick;
            // A repeated tick changes no state.
            if (tick == LastObservedGameTick) return VoyagerMoveGroundGapStep.Duplicate;
            // Ticks must advance by exactly one. The one exception is a grounded tick with no open
            // gap, which may jump forward. The MaxValue check prevents overflow on + 1.
            if (tick < LastObservedGameTick || !((GapStartedGameTick == null
                    && facts.GroundSphereHit.Value && !facts.NativeDriftModeObserved)
                || (LastObservedGameTick != long.MaxValue
                    && tick == LastObservedGameTick + 1L)))
                return Reject("voyager_move_ground_gap_sequence_unproved");
            LastObservedGameTick = tick;

            if (facts.GroundSphereHit.Value && !facts.NativeDriftModeObserved)
            {
                // A grounded tick closes any open gap.
                GapStartedGameTick = null;
                return VoyagerMoveGroundGapStep.Grounded;
            }

            // The first ungrounded tick opens the gap, and its start is then kept.
            var start = GapStartedGameTick ?? tick;
            GapStartedGameTick = start;
            // One work tick plus 13 tail ticks must fit the budget, and energy must fund all 14. A
            // failure here stops the move; it does not reject it.
            if (!facts.OriginalWorkWindowOpen
                || !OriginalBudgetAllows(facts, 1, 13,
                    facts.StopWallPatienceSeconds + WallEpsilonSeconds)
                || !CanFund(facts, 14))
            {
                LatchStop("voyager_move_ground_gap_work_ended");
                return VoyagerMoveGroundGapStep.Stop;
            }
            return VoyagerMoveGroundGapStep.ContinueGap;
        }

        public void LatchStop(string reason)
        {
            StopLatched = true;
            // Only the first reason is kept.
            BlockerCode ??= reason;
        }

        public VoyagerMoveGroundGapStep Reject(string reason)
        {
            Rejected = true;
            BlockerCode ??= reason;
            return VoyagerMoveGroundGapStep.Rejected;
        }

        /// <summary>
        /// Core energy must cover the spend, and loaded energy must cover the floor plus the spend.
        /// For example, 5 J × 14 = 70 J, so a 200 J floor needs 270 J loaded.
        /// </summary>
        public static bool CanFund(
            VoyagerActiveMoveGroundGapFacts f, int ticks)
        {
            var j = f?.OriginalJourney;
            if (j == null || ticks < 1 || ticks > 14
                || !Known(f.CoreEnergyJoules) || f.CoreEnergyJoules.Value <= 0
                || !Known(f.PerNativeTickEnergyJoules)
                || !Known(j.AvailableLoadedEnergyJoules)
                || !Known(j.LockedReturnFloorJoules))
                return false;
            var spend = f.PerNativeTickEnergyJoules.Value * ticks;
            var required = j.LockedReturnFloorJoules.Value + spend;
            return Finite(spend) && Finite(required)
                && f.CoreEnergyJoules.Value >= spend
                && j.AvailableLoadedEnergyJoules.Value >= required;
        }

        public static bool OriginalBudgetAllows(
            VoyagerActiveMoveGroundGapFacts f, int workTicks, int tailTicks,
            double requiredCleanupWallSeconds)
        {
            var j = f?.OriginalJourney;
            if (j == null || !f.ExactActiveStrictMove
                || !f.NonGroundNativePremisesProved
                || !f.ControlLeaseOpen || !j.ExactRemoteBinding
                || j.LastLandedGameTick == null || j.LastLandedGameTick < 0
                || j.CurrentGameTick < j.LastLandedGameTick.Value
                || j.SpentGameTicks < 0 || j.MaximumGameTicks < 1
                || j.ReturnReserveGameTicks < 3600
                || j.ReturnReserveGameTicks > 108000
                || j.OriginalExtraWarperReserve < 0
                || j.OriginalExtraWarperReserve > 100
                || j.NativeWarperCount == null
                || j.NativeWarperCount.Value
                    < 1 + j.OriginalExtraWarperReserve
                || workTicks < 0 || workTicks > 1
                || tailTicks < 1 || tailTicks > 13
                || j.NowUtc == default || j.JourneyDeadlineUtc == default
                || !Finite(requiredCleanupWallSeconds)
                || !Finite(f.StopWallPatienceSeconds)
                || f.StopWallPatienceSeconds < 1.0
                || f.StopWallPatienceSeconds > MaximumStopWallPatienceSeconds
                || requiredCleanupWallSeconds
                    > f.StopWallPatienceSeconds + WallEpsilonSeconds)
                return false;
            // Decimal avoids long overflow. For example, 100 spent + (500 − 480) + 1 + 13 + 3600
            // reserve = 3734 must not exceed the maximum. The time left must also exceed 3600/60 =
            // 60 s plus cleanup.
            return (decimal)j.SpentGameTicks + j.CurrentGameTick
                    - j.LastLandedGameTick.Value + workTicks + tailTicks
                    + j.ReturnReserveGameTicks <= j.MaximumGameTicks
                && (j.JourneyDeadlineUtc - j.NowUtc).TotalSeconds
                    > j.ReturnReserveGameTicks / TicksPerWallSecond
                    + requiredCleanupWallSeconds;
        }

        /// <summary>
        /// Pauses on an invalid arm, clocks running backwards, a reached deadline, or 12 ticks
        /// after arming. For example, arming at 100 pauses at 112.
        /// </summary>
        public static bool MustPauseBeforeCurrentTick(
            long armTick, long currentTick, DateTimeOffset armUtc,
            DateTimeOffset nowUtc, DateTimeOffset deadlineUtc)
        {
            return armTick < 0 || currentTick < armTick
                || currentTick - armTick >= FallbackGameTickBudget
                || armUtc == default || nowUtc < armUtc
                || nowUtc >= deadlineUtc;
        }
        private const double TicksPerWallSecond = 60.0;
        private const double WallEpsilonSeconds = 1.0 / 60.0;
        private const long FallbackGameTickBudget = 12;
        private static bool Known(double? value)
            => value.HasValue && Finite(value.Value);

        /// <summary>
        /// Negative values also fail, so a negative energy counts as unknown.
        /// </summary>
        private static bool Finite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value)
                && value >= 0;
    }
}
