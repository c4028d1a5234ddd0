/*
 * Validates and bounds a separately authorized return-only recovery. RequestFailure checks a
 * request's acceptance flag, identifiers, checkpoint tick and fingerprint, tick cap and deadline
 * window. HasMatchingEcho confirms that a prepared reload plan repeats that request exactly.
 * RemainingTicks and FlightTicks turn a task's cap and the current tick into the return flight
 * budget that VoyagerReturnOnlyIdleBudget checks. ActionBlockers lifts the scope blocker only for
 * the return flight, its cancellation and save lifecycle actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Players;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
public static class VoyagerReturnOnlyRecoveryPolicy
{
    public const string ScopeBlocker = "voyager_return_only_task";
    public const string ScopeMessage = "This separately authorized recovery permits only the exact original-home return, its cancellation and normal Save; other writes remain blocked.";

    /// <summary>
    /// A task cap lies between MinimumTotalGameTicks and MaximumGameTicks. The 1801-tick
    /// stop-and-tail reservation leaves 5401 - 1801 = 3600 ticks as the shortest flight window.
    /// </summary>
    public const long MaximumGameTicks = 54_000;
    public const int MaximumWallSeconds = 1200;
    public const int StopAndTailGameTicks = 1801;
    public const int MinimumTotalGameTicks = 5401;

    /// <summary>
    /// Returns -1 when the remaining budget is unknown, is smaller than the 1801-tick reservation,
    /// or the return limit is under 3600. Otherwise it returns the smaller of the limit and what
    /// remains after the reservation; for example, remaining 5401 with limit 4000 gives 3600.
    /// </summary>
    public static long FlightTicks(long? remaining, long originalReturnLimit)
    {
        if (remaining is null || remaining.Value < StopAndTailGameTicks || originalReturnLimit < MinimumTotalGameTicks - StopAndTailGameTicks) return -1;
        return Math.Min(originalReturnLimit, remaining.Value - StopAndTailGameTicks);
    }

    public static NativeResumeFailureSnapshot? RequestFailure(
        VoyagerReturnOnlyRecoveryRequest r, DateTimeOffset now)
    {
        var e = new NativeResumeDecisionEvidence("return_only_recovery_request", null, now, true);
        e.Number("requested_checkpoint_tick", r.ExpectedCheckpointGameTick);
        e.Number("requested_maximum_ticks", r.MaximumGameTicks);
        e.Number("remaining_wall_seconds", (r.DeadlineUtc - now).TotalSeconds);
        e.NotReached("exact_checkpoint_file", "original_journey_binding", "native_load",
            "healthy_takeover", "native_return", "home_save");
        (string Name, bool Ok) Check(string name, bool ok) => (name, ok);
        // Every condition is evaluated when the array is built, but Require runs in order and
        // stops at the first failure, returning INVALID_REQUEST. checkpoint_tick_nonnegative is
        // also false for a null tick, since a lifted comparison with null is false. The deadline
        // must be UTC, in the future and at most 1200 s away.
        var checks = new[]
        {
            Check("explicit_progress_loss_acceptance", r.AcceptUnstoredProgressLoss),
            Check("original_journey_id", Guid.TryParse(r.ExpectedJourneyId, out _)),
            Check("original_flight_action", !string.IsNullOrWhiteSpace(r.ExpectedFlightActionId)),
            Check("exact_checkpoint_id", !string.IsNullOrWhiteSpace(r.ExpectedCheckpointId)),
            Check("checkpoint_tick_observed", r.ExpectedCheckpointGameTick is not null),
            Check("checkpoint_tick_nonnegative", r.ExpectedCheckpointGameTick >= 0),
            Check("checkpoint_file_fingerprint", !string.IsNullOrWhiteSpace(r.ExpectedCheckpointFileFingerprint)),
            Check("new_tick_cap_minimum", r.MaximumGameTicks >= MinimumTotalGameTicks),
            Check("new_tick_cap_maximum", r.MaximumGameTicks <= MaximumGameTicks),
            Check("new_deadline_utc", r.DeadlineUtc.Offset == TimeSpan.Zero),
            Check("new_window_not_expired", r.DeadlineUtc > now),
            Check("new_window_finite", r.DeadlineUtc - now <= TimeSpan.FromSeconds(MaximumWallSeconds)),
        };
        e.NotReached(checks.Select(c => c.Name).ToArray());
        foreach (var check in checks)
            if (!e.Require(check.Name, check.Ok))
                return e.Failure("INVALID_REQUEST");
        return null;
    }

    /// <summary>
    /// Null when start is negative, the cap lies outside 3600..54000, or the tick is unknown or
    /// before start. The subtraction runs in decimal so extreme longs cannot overflow, and the
    /// result floors at zero. For example, start 100 and cap 5401 give 3501 at tick 2000 and 0 at
    /// tick 10000.
    /// </summary>
    public static long? RemainingTicks(long start, long maximum, long? current) => start < 0 || maximum < MinimumTotalGameTicks - StopAndTailGameTicks || maximum > MaximumGameTicks || current is null || current < start ? null : (long)Math.Max(0m, (decimal)maximum - ((decimal)current.Value - start));

    /// <summary>
    /// True only when the plan carries a return-only task and its checkpoint, saved tick and every
    /// task field equal the request's, with both progress-loss flags set. DateTimeOffset equality
    /// compares instants, so the same deadline written with another offset still matches.
    /// </summary>
    public static bool HasMatchingEcho(
        VoyagerReturnOnlyRecoveryRequest r, PreparedFlightCheckpointReloadPlan p)
    {
        var t = p.ReturnOnlyTask;
        return t is not null
            && p.CheckpointId == r.ExpectedCheckpointId
            && p.SavedGameTick == r.ExpectedCheckpointGameTick
            && t.ExpectedJourneyId == r.ExpectedJourneyId
            && t.ExpectedFlightActionId == r.ExpectedFlightActionId
            && t.ExpectedCheckpointId == r.ExpectedCheckpointId
            && t.ExpectedCheckpointGameTick == r.ExpectedCheckpointGameTick
            && t.ExpectedCheckpointFileFingerprint == r.ExpectedCheckpointFileFingerprint
            && t.DeadlineUtc == r.DeadlineUtc
            && t.MaximumGameTicks == r.MaximumGameTicks
            && t.AcceptUnstoredProgressLoss
            && r.AcceptUnstoredProgressLoss;
    }

    public static List<WriteBlocker> ActionBlockers(
        IEnumerable<WriteBlocker> blockers, string actionKind, bool returnLeg)
    {
        // interplanetary-flight is permitted only on the return leg.
        var permitted = NormalActionKinds.IsSaveLifecycle(actionKind)
            || actionKind == "cancel_voyager_flight"
            || actionKind == "interplanetary-flight" && returnLeg;
        // For a permitted action, only a blocker that matches both the scope code and the message
        // is dropped. Other blockers, and every blocker for other actions, are kept in a new list.
        return blockers.Where(b => !permitted || b.Code != ScopeBlocker
            || b.Message != ScopeMessage).ToList();
    }
}
}
