/*
 * Decides whether a local action on a remote world still fits the original journey's tick,
 * wall-clock, warper and energy budgets. The caller fills VoyagerLocalActionBudgetFacts, and
 * Evaluate checks it in order, returning the first blocker or the energy requirement.
 * AccountingAnchorGameTick picks which tick spending is counted from. WorkDeadlineUtc and
 * LocalWindowStillOpen are separate helpers that convert game ticks into wall-clock deadlines.
 */
using System;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Plain inputs with no validation of their own; Evaluate enforces every range and returns a
    /// blocker for values outside it.
    /// </summary>
    public sealed class VoyagerLocalActionBudgetFacts
    {
        public bool ExactRemoteBinding { get; set; }
        public bool NativePlayerIdle { get; set; }
        public long CurrentGameTick { get; set; }
        public long? LastLandedGameTick { get; set; }
        public long? SavedLandingAccountingAnchorGameTick { get; set; }
        public bool SavedLandingSourceBindingProved { get; set; }
        public long SpentGameTicks { get; set; }
        public long MaximumGameTicks { get; set; }
        public long ReturnReserveGameTicks { get; set; }
        public long WorkGameTicks { get; set; }
        public long TailGameTicks { get; set; }
        public DateTimeOffset NowUtc { get; set; }
        public DateTimeOffset JourneyDeadlineUtc { get; set; }
        public double? AvailableLoadedEnergyJoules { get; set; }
        public double? LockedReturnFloorJoules { get; set; }
        public double? WorkPowerUpperWatts { get; set; }
        public double TailAndNextTickEnergyJoules { get; set; }
        public int? NativeWarperCount { get; set; }
        public int OriginalExtraWarperReserve { get; set; }
    }

    /// <summary>
    /// A blocked decision has Proved false, a BlockerCode and no energy figure;
    /// RequiredLoadedEnergyJoules is set whenever the energy sum was computed, even if unfunded.
    /// </summary>
    public sealed class VoyagerLocalActionBudgetDecision
    {
        public bool Proved { get; internal set; }
        public string BlockerCode { get; internal set; }
        public double? RequiredLoadedEnergyJoules { get; internal set; }
    }

    public static class VoyagerLocalActionBudgetPolicy
    {
        // Without a saved anchor or source binding the last landing tick is used; a
        // source-bound saved anchor is accepted only when no landing tick is recorded.
        public static long? AccountingAnchorGameTick(VoyagerLocalActionBudgetFacts f)
        {
            // Cases: neither saved anchor nor binding gives the landing tick (possibly null). A
            // binding plus anchor 500 and no landing tick gives 500. An anchor without a binding,
            // or a binding alongside a landing tick, gives null.
            if (!f.SavedLandingAccountingAnchorGameTick.HasValue && !f.SavedLandingSourceBindingProved)
                return f.LastLandedGameTick;
            return f.SavedLandingSourceBindingProved && !f.LastLandedGameTick.HasValue &&
                f.SavedLandingAccountingAnchorGameTick.HasValue && f.SavedLandingAccountingAnchorGameTick.Value >= 0L
                    ? f.SavedLandingAccountingAnchorGameTick.Value
                    : (long?)null;
        }

        // Both the game-tick window and the real-time deadline must still be open.
        public static bool LocalWindowStillOpen(long startedGameTick, long currentGameTick,
            long deadlineGameTick, DateTimeOffset startedAtUtc, DateTimeOffset nowUtc,
            DateTimeOffset? deadlineUtc)
        {
            // Both windows are half-open: reaching the deadline tick or the deadline instant
            // closes them. An unset start time also counts as closed.
            return startedGameTick >= 0L && currentGameTick >= startedGameTick && currentGameTick < deadlineGameTick &&
                startedAtUtc != default && nowUtc >= startedAtUtc && deadlineUtc.HasValue && nowUtc < deadlineUtc.Value;
        }

        // Game ticks run at 60 per second. The work deadline is the earlier of the end of
        // the work and the journey deadline less the return reserve and stop tail.
        public static DateTimeOffset? WorkDeadlineUtc(DateTimeOffset nowUtc,
            DateTimeOffset journeyDeadlineUtc, long workGameTicks, long returnReserveGameTicks,
            long stopTailGameTicks = 0L)
        {
            // Bounds: work 1 to 7200 game ticks, return reserve 3600 to 108000, stop tail 0 to
            // 7200; anything else or an unset time gives null.
            if (nowUtc == default || journeyDeadlineUtc == default ||
                workGameTicks < 1L || workGameTicks > 7200L ||
                returnReserveGameTicks < 3600L ||
                returnReserveGameTicks > 108000L ||
                stopTailGameTicks < 0L || stopTailGameTicks > 7200L)
                return null;
            try
            {
                // One game tick is 10,000,000/60, about 166,667 .NET ticks. Work time rounds down
                // and reserve rounds up, so rounding only ever brings the deadline earlier.
                DateTimeOffset workUpper = nowUtc.AddTicks((long)Math.Floor(
                    workGameTicks * TimeSpan.TicksPerMillisecond * 1000d / 60d));
                long totalReserveGameTicks = checked(returnReserveGameTicks + stopTailGameTicks);
                // Example: reserve 3600 plus tail 13 is 3613 game ticks, about 60.22 s. With a
                // journey deadline 120 s away and 600 work ticks (10 s), the result is now plus 10
                // s. With the deadline 65 s away, it is now plus about 4.78 s.
                long totalReserveDotNetTicks = (long)Math.Ceiling(
                    totalReserveGameTicks * TimeSpan.TicksPerMillisecond * 1000d / 60d);
                DateTimeOffset reserveUpper = journeyDeadlineUtc.AddTicks(-totalReserveDotNetTicks);
                DateTimeOffset candidate = workUpper < reserveUpper ? workUpper : reserveUpper;
                // If the reserve bound is already at or before now, there is no usable window and
                // the result is null. AddTicks beyond the representable range throws, which is
                // also mapped to null.
                return candidate > nowUtc ? candidate : (DateTimeOffset?)null;
            }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        public static bool MatchesOwnedJourneyIdentity(string journeyOwnedSaveName, string journeyGameVersion,
            bool currentSessionOwned, string currentOwnedSaveName, string currentSessionSaveName, string currentGameVersion)
        {
            // The journey's save name must equal both the owned save name and the session's save
            // name, and comparisons are ordinal, so case differences fail.
            return currentSessionOwned && !string.IsNullOrWhiteSpace(journeyOwnedSaveName) && !string.IsNullOrWhiteSpace(journeyGameVersion) &&
                string.Equals(journeyOwnedSaveName, currentOwnedSaveName, StringComparison.Ordinal) &&
                string.Equals(journeyOwnedSaveName, currentSessionSaveName, StringComparison.Ordinal) &&
                string.Equals(journeyGameVersion, currentGameVersion, StringComparison.Ordinal);
        }

        public static VoyagerLocalActionBudgetDecision Evaluate(VoyagerLocalActionBudgetFacts f)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            if (!f.ExactRemoteBinding || !f.NativePlayerIdle)
                return Blocked("remote_local_binding_or_idle_unproved");
            long? anchor = AccountingAnchorGameTick(f);
            // Out-of-range inputs block before any arithmetic; the return reserve has only a lower
            // bound of 3600 here.
            if (!anchor.HasValue || anchor.Value < 0L || f.CurrentGameTick < anchor.Value || f.SpentGameTicks < 0L ||
                f.MaximumGameTicks < 1L || f.ReturnReserveGameTicks < 3600L || f.WorkGameTicks < 1L || f.WorkGameTicks > 7200L ||
                f.TailGameTicks < 0L || f.TailGameTicks > 7200L || f.OriginalExtraWarperReserve < 0 || f.OriginalExtraWarperReserve > 100)
                return Blocked("remote_local_bounds_invalid");
            // The native count must cover one warper plus the original extra reserve, so a reserve
            // of 2 needs at least 3.
            if (!f.NativeWarperCount.HasValue || f.NativeWarperCount.Value < 1 + f.OriginalExtraWarperReserve)
                return Blocked("remote_local_original_warper_reserve_missing");
            // Summed in decimal so large long values cannot overflow. Example: spent 1000, current
            // 5000, anchor 4000, work 600, tail 13, reserve 3600 gives 6213 ticks.
            decimal totalGameTicks = (decimal)f.SpentGameTicks + f.CurrentGameTick - anchor.Value +
                f.WorkGameTicks + f.TailGameTicks + f.ReturnReserveGameTicks;
            double remainingSeconds = (f.JourneyDeadlineUtc - f.NowUtc).TotalSeconds;
            // With those ticks the journey must have more than (600+13+3600)/60, about 70.2 s,
            // left; exactly that much blocks.
            if (totalGameTicks > f.MaximumGameTicks ||
                remainingSeconds <= ((double)f.WorkGameTicks + f.TailGameTicks + f.ReturnReserveGameTicks) / 60d)
                return Blocked("remote_local_original_return_time_insufficient");
            if (!f.AvailableLoadedEnergyJoules.HasValue || !f.LockedReturnFloorJoules.HasValue || !f.WorkPowerUpperWatts.HasValue ||
                !Finite(f.AvailableLoadedEnergyJoules.Value) || !Finite(f.LockedReturnFloorJoules.Value) ||
                !Finite(f.WorkPowerUpperWatts.Value) || !Finite(f.TailAndNextTickEnergyJoules))
                return Blocked("remote_local_energy_unknown");
            // Example: floor 1,000,000 J, work power 50,000 W over 600 ticks (10 s) gives 500,000
            // J, plus a 20,000 J tail, for 1,520,000 J in total.
            double required = f.LockedReturnFloorJoules.Value + f.WorkPowerUpperWatts.Value * f.WorkGameTicks / 60d +
                f.TailAndNextTickEnergyJoules;
            if (!Finite(required))
                return Blocked("remote_local_energy_overflow");
            // Strictly greater, so available energy exactly equal to the requirement is unfunded.
            bool funded = f.AvailableLoadedEnergyJoules.Value > required;
            return new VoyagerLocalActionBudgetDecision
            {
                Proved = funded, RequiredLoadedEnergyJoules = required,
                BlockerCode = funded ? null : "remote_local_original_return_floor_insufficient"
            };
        }

        /// <summary>
        /// Besides NaN and infinity this rejects negatives, so a negative energy or power reads as
        /// unknown. Zero is allowed.
        /// </summary>
        private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0d; }

        private static VoyagerLocalActionBudgetDecision Blocked(string code)
        {
            return new VoyagerLocalActionBudgetDecision { BlockerCode = code };
        }
    }
}
