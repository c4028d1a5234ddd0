/*
 * Turns clock, lease and warp observations into a stop and warp-exit decision. Evaluate asks
 * StopReason for the first broken timing rule and requests a stop when one exists or a stop is
 * already pending. It exits warp when stopping, when warp facts are invalid, or when warp is
 * within 17 ticks of its maximum. A pending stop's outcome is marked unknown unless it has settled
 * or its own bounded window is still open.
 */
using System;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Timing facts observed immediately before any Voyager-created lease action.
    /// </summary>
    public sealed class VoyagerControlDeadlineFacts
    {
        public long? CurrentGameTick { get; set; }
        public long? LastControlledTick { get; set; }
        public long? FlightDeadlineTick { get; set; }
        public DateTimeOffset? NowUtc { get; set; }
        public DateTimeOffset? JourneyDeadlineUtc { get; set; }
        public DateTimeOffset? ControlLeaseExpiresAtUtc { get; set; }
        public long? WarpGameTicks { get; set; }
        public long? MaximumWarpGameTicks { get; set; }
        public bool StopRequested { get; set; }
        public long? StopDeadlineGameTick { get; set; }
        public DateTimeOffset? StopDeadlineUtc { get; set; }
        public bool NativeStopSettled { get; set; }
    }

    /// <summary>
    /// Explicit result of the pure bridge deadline policy.
    /// </summary>
    public sealed class VoyagerControlDeadlineDecision
    {
        public bool ShouldRequestStop { get; internal set; }
        public bool ShouldExitWarp { get; internal set; }
        public bool StopOutcomeUnknown { get; internal set; }
        public string StopReasonCode { get; internal set; }
    }

    public static class VoyagerControlDeadlinePolicy
    {
        public const int ControlLeaseSeconds = 30;
        public const int MaximumControlGapGameTicks = 2;
        public const int WarpExitLeadGameTicks = 17;
        public const int MaximumStopGameTicks = 1800;
        public const int StopCleanupSeconds = 30;

        public static VoyagerControlDeadlineDecision Evaluate(VoyagerControlDeadlineFacts facts)
        {
            if (facts == null) throw new ArgumentNullException("facts");

            string stopReason = StopReason(facts);
            bool requestStop = facts.StopRequested || stopReason != null;
            // Computed first so the subtraction below only runs when both warp values are present
            // and valid. With a maximum of 600, warp 583 leaves 17 and exits; warp 582 leaves 18
            // and does not.
            bool warpInvalid = !Nonnegative(facts.WarpGameTicks) ||
                               !facts.MaximumWarpGameTicks.HasValue ||
                               facts.MaximumWarpGameTicks.Value <= 0;
            bool exitWarp = requestStop || warpInvalid ||
                            facts.MaximumWarpGameTicks.Value - facts.WarpGameTicks.Value <=
                            WarpExitLeadGameTicks;

            return new VoyagerControlDeadlineDecision
            {
                ShouldRequestStop = requestStop,
                ShouldExitWarp = exitWarp,
                StopOutcomeUnknown = facts.StopRequested && !facts.NativeStopSettled && !StopWindowProvedOpen(facts),
                StopReasonCode = stopReason ?? (facts.StopRequested ? "voyager_stop_requested" : null)
            };
        }

        /// <summary>
        /// Returns the first broken rule or null. Tick validity is checked before the tick
        /// comparisons, and UTC availability before the deadline comparisons, so each later .Value
        /// read is safe.
        /// </summary>
        private static string StopReason(VoyagerControlDeadlineFacts facts)
        {
            if (!Nonnegative(facts.CurrentGameTick) || !Nonnegative(facts.LastControlledTick) ||
                !Nonnegative(facts.FlightDeadlineTick) || !Nonnegative(facts.WarpGameTicks) ||
                !facts.MaximumWarpGameTicks.HasValue || facts.MaximumWarpGameTicks.Value <= 0)
                return "voyager_clock_unavailable_or_invalid";
            if (facts.CurrentGameTick.Value < facts.LastControlledTick.Value)
                return "voyager_game_tick_reversed";
            // More than two ticks since last control stops: last 100 with current 103 stops, 102
            // does not.
            if (facts.CurrentGameTick.Value - facts.LastControlledTick.Value >
                MaximumControlGapGameTicks)
                return "voyager_control_gap_exceeded";
            if (!UtcAvailable(facts.NowUtc) || !UtcAvailable(facts.JourneyDeadlineUtc) ||
                !UtcAvailable(facts.ControlLeaseExpiresAtUtc))
                return "voyager_utc_clock_unavailable";
            if (facts.CurrentGameTick.Value >= facts.FlightDeadlineTick.Value)
                return "voyager_flight_deadline_reached";
            if (facts.NowUtc.Value >= facts.JourneyDeadlineUtc.Value)
                return "voyager_journey_deadline_reached";
            if (facts.NowUtc.Value >= facts.ControlLeaseExpiresAtUtc.Value)
                return "voyager_control_lease_expired";
            // A lease expiring more than 30 s ahead is refused, just as an expired one is.
            if (facts.ControlLeaseExpiresAtUtc.Value - facts.NowUtc.Value >
                TimeSpan.FromSeconds(ControlLeaseSeconds))
                return "voyager_control_lease_exceeds_bound";
            return null;
        }

        // An already-started stop may finish within its own bounds. Its 30-second wall-clock
        // bound is independent of facts.ControlLeaseExpiresAtUtc.
        private static bool StopWindowProvedOpen(VoyagerControlDeadlineFacts facts)
        {
            if (!Nonnegative(facts.CurrentGameTick) || !Nonnegative(facts.StopDeadlineGameTick) ||
                !UtcAvailable(facts.NowUtc) || !UtcAvailable(facts.StopDeadlineUtc))
                return false;
            long current = facts.CurrentGameTick.Value;
            long deadlineTick = facts.StopDeadlineGameTick.Value;
            DateTimeOffset now = facts.NowUtc.Value;
            DateTimeOffset deadlineUtc = facts.StopDeadlineUtc.Value;
            if (current >= deadlineTick || now >= deadlineUtc) return false;
            // From current 5000, a stop tick deadline of 6800 is 1800 ahead and passes, while 6801
            // fails. A UTC deadline more than 30 s away also fails.
            return deadlineTick - current <= MaximumStopGameTicks &&
                   deadlineUtc - now <= TimeSpan.FromSeconds(StopCleanupSeconds);
        }

        private static bool Nonnegative(long? value)
        {
            return value.HasValue && value.Value >= 0;
        }

        private static bool UtcAvailable(DateTimeOffset? value)
        {
            // DateTimeOffset.MinValue is treated as an unset clock.
            return value.HasValue && value.Value != DateTimeOffset.MinValue;
        }
    }
}
