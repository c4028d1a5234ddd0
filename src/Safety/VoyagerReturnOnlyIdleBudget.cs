/*
 * Decides whether a return-only recovery task may keep its native player idle. It returns null
 * when allowed and otherwise a failure snapshot naming the first unmet check. TimeFailure proves
 * the task's tick cap and wall-clock deadline still leave room for the return flight plus the
 * reserved stop and tail. ReserveFailure proves the remote binding, the warper reserve and loaded
 * energy above the locked return floor. BootstrapFailure runs both, with strict idle waived, then
 * proves the contact stop can be funded from core and loaded energy. Each method starts from the
 * same Evidence record, so every snapshot carries the task and budget numbers.
 */
using System;

namespace Norretro.Bridge.Core.Safety
{
public sealed class VoyagerReturnOnlyIdleBudgetFacts
{
    /// <summary>
    /// Passed straight to Require, so null (unknown) stays distinct from false.
    /// </summary>
    public bool? ExactTaskBinding { get; set; }
    public long StartedAtGameTick { get; set; }
    /// <summary>
    /// TimeFailure accepts only caps from the recovery policy's MinimumTotalGameTicks (5401) up to
    /// its MaximumGameTicks (54000).
    /// </summary>
    public long MaximumGameTicks { get; set; }
    /// <summary>
    /// Must carry a zero UTC offset, or the return_wall_reserved check fails.
    /// </summary>
    public DateTimeOffset DeadlineUtc { get; set; }
}

public static class VoyagerReturnOnlyIdleBudget
{
    /// <summary>
    /// Returns null only if every check passes. The &amp;&amp; chain stops at the first failing
    /// Require, so later checks are never evaluated.
    /// </summary>
    public static Contracts.Players.NativeResumeFailureSnapshot? TimeFailure(
        VoyagerReturnOnlyIdleBudgetFacts task, VoyagerLocalActionBudgetFacts facts)
    {
        var e = Evidence(task, facts);
        e.NotReached("exact_return_task","task_cap_valid","task_tick_observed",
            "next601_and_stop_reserved","return_wall_reserved","native_idle",
            "original_warper_reserve","loaded_energy_observed","original_loaded_floor");
        var remaining = VoyagerReturnOnlyRecoveryPolicy.RemainingTicks(
            task.StartedAtGameTick, task.MaximumGameTicks, facts.CurrentGameTick);
        // The flight estimate uses the budget for the next tick. The long.MaxValue guard keeps the
        // +1 from overflowing and yields null, which FlightTicks turns into -1.
        var next = facts.CurrentGameTick >= long.MaxValue ? null
            : VoyagerReturnOnlyRecoveryPolicy.RemainingTicks(
                task.StartedAtGameTick, task.MaximumGameTicks, facts.CurrentGameTick + 1);
        // Example: start 1000, cap 54000 and current tick 1000 give next 53999. With a return
        // limit of 6000, flight is min(6000, 53999 - 1801) = 6000.
        long flight = VoyagerReturnOnlyRecoveryPolicy.FlightTicks(
            next, facts.ReturnReserveGameTicks);
        // Thirty seconds of the deadline are held back before any comparison.
        double wall = (task.DeadlineUtc - facts.NowUtc).TotalSeconds - 30;
        e.Number("new_remaining_ticks", remaining);
        e.Number("flight_ticks_after_next601", flight);
        e.Number("new_remaining_wall_seconds", wall);
        // The wall check converts ticks at 60 per second and adds one second plus one tick. Flight
        // 3600 needs wall above 61.017 s, so the deadline must be more than about 91.02 s away.
        // Requiring flight >= 3600 also rejects the -1 sentinel.
        return e.Require("exact_return_task", task.ExactTaskBinding)
            && e.Require("task_cap_valid",
                task.MaximumGameTicks >= VoyagerReturnOnlyRecoveryPolicy.MinimumTotalGameTicks
                && task.MaximumGameTicks <= VoyagerReturnOnlyRecoveryPolicy.MaximumGameTicks)
            && e.Require("task_tick_observed", remaining.HasValue)
            && e.Require("next601_and_stop_reserved", flight >= 3600)
            && e.Require("return_wall_reserved",
                task.DeadlineUtc.Offset == TimeSpan.Zero
                && facts.NowUtc != default
                && wall > flight / 60.0 + 1 + 1.0 / 60.0)
                ? null : e.Failure("return_only_idle_time_unproved");
    }

    /// <summary>
    /// Passing false for requireStrictIdle, as BootstrapFailure does, skips only the native_idle
    /// check; the binding and warper checks still run.
    /// </summary>
    public static Contracts.Players.NativeResumeFailureSnapshot? ReserveFailure(
        VoyagerReturnOnlyIdleBudgetFacts task, VoyagerLocalActionBudgetFacts facts,
        bool requireStrictIdle = true)
    {
        var e = Evidence(task, facts);
        e.NotReached("native_binding","native_idle","original_warper_reserve",
            "loaded_energy_observed","return_floor_observed","work_cost_observed",
            "tail_cost_observed","original_loaded_floor");
        // A null warper count passes null to Require rather than false. Otherwise the extra
        // reserve must be non-negative and the count must cover one warper plus that reserve; for
        // example, reserve 2 needs at least 3.
        if (!e.Require("native_binding", facts.ExactRemoteBinding)
            || requireStrictIdle && !e.Require("native_idle", facts.NativePlayerIdle)
            || !e.Require("original_warper_reserve",
                facts.NativeWarperCount is null ? (bool?)null
                : facts.OriginalExtraWarperReserve >= 0
                && facts.NativeWarperCount >= 1 + facts.OriginalExtraWarperReserve))
            return e.Failure("return_only_idle_native_reserve_unproved");
        // Known rejects null, negatives, NaN and infinities. Observed keeps null as unknown, so a
        // missing reading is told apart from a bad one. The tail cost goes through Known, so a
        // missing tail value counts as false.
        bool Known(double? v) => v is >= 0 && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value);
        bool? Observed(double? v) => v is null ? null : Known(v);
        if (!e.Require("loaded_energy_observed", Observed(facts.AvailableLoadedEnergyJoules))
            || !e.Require("return_floor_observed", Observed(facts.LockedReturnFloorJoules))
            || !e.Require("work_cost_observed", Observed(facts.WorkPowerUpperWatts))
            || !e.Require("tail_cost_observed", Known(facts.TailAndNextTickEnergyJoules)))
            return e.Failure("return_only_idle_energy_unknown");
        // One tick of work power at 60 ticks per second is added to the locked floor and the tail.
        // For example, a 1,000,000 J floor, 600 W and a 50 J tail need 1,000,060 J. The
        // null-forgiving reads are reached only after the observed checks above have passed.
        double required = facts.LockedReturnFloorJoules!.Value
            + facts.WorkPowerUpperWatts!.Value / 60.0
            + facts.TailAndNextTickEnergyJoules;
        e.Number("required_loaded_j", required);
        e.Number("loaded_j", facts.AvailableLoadedEnergyJoules);
        // Loaded energy must strictly exceed the requirement, and the requirement itself must be
        // finite.
        return e.Require("original_loaded_floor",
                Known(required) && facts.AvailableLoadedEnergyJoules > required)
                ? null : e.Failure("return_only_idle_original_floor_insufficient");
    }

    /// <summary>
    /// fundedTicks must equal NativeResumeContactPolicy.FundedTicks; any other count fails
    /// contact_stop_funded.
    /// </summary>
    public static Contracts.Players.NativeResumeFailureSnapshot? BootstrapFailure(
        VoyagerReturnOnlyIdleBudgetFacts task, VoyagerLocalActionBudgetFacts facts,
        double? core, double? perTick, int fundedTicks)
    {
        // Unlike ReserveFailure's helper, this Known returns null for a missing value and a bool
        // otherwise.
        bool? Known(double? x) => x is { } v
            ? !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0 : (bool?)null;
        // Time checks run before reserve checks. A failure from either is relabelled with the
        // bootstrap stage before it is returned, so callers see one stage for all three methods.
        var failure = TimeFailure(task, facts) ?? ReserveFailure(task, facts, false);
        if (failure is not null) { failure.Stage = "return_only_native_bootstrap"; return failure; }
        var e = Evidence(task, facts);
        e.Stage("return_only_native_bootstrap");
        e.NotReached("strict_idle","core_observed","tick_cost_observed",
            "contact_stop_funded");
        e.Number("core_j", core);
        e.Number("per_tick_j", perTick);
        e.Number("funded_ticks", fundedTicks);
        if (!e.Require("core_observed", Known(core))
            || !e.Require("tick_cost_observed", Known(perTick)))
            return e.Failure("return_only_bootstrap_energy_unknown");
        // Example: 20 J per tick over 120 funded ticks needs 2400 J of core. With a 1,000,000 J
        // floor, the loaded store then needs 1,002,400 J.
        double coreRequired = perTick!.Value * fundedTicks;
        e.Number("core_required_j", coreRequired);
        double loadedRequired = facts.LockedReturnFloorJoules!.Value + coreRequired;
        e.Number("loaded_required_j", loadedRequired);
        // Besides the per-tick product, CanFund is also asked about the walk policy's
        // StopGameTicks. Every condition must hold, and here loaded energy may equal the
        // requirement.
        return e.Require("contact_stop_funded",
                fundedTicks == NativeResumeContactPolicy.FundedTicks && perTick is > 0
                && Known(coreRequired) == true && Known(loadedRequired) == true
                && VoyagerLocalWalkReservePolicy.CanFund(core, facts.AvailableLoadedEnergyJoules,
                    facts.LockedReturnFloorJoules, perTick,
                    VoyagerLocalWalkReservePolicy.StopGameTicks)
                && core >= coreRequired
                && facts.AvailableLoadedEnergyJoules >= loadedRequired)
            ? null : e.Failure("return_only_bootstrap_stop_reserve_unproved");
    }

    /// <summary>
    /// Each call gets a fresh instance. It is seeded with the task's start tick and cap, the
    /// original budget's spent, maximum and return-limit ticks, and the fixed stop-and-tail
    /// reservation.
    /// </summary>
    static NativeResumeDecisionEvidence Evidence(
        VoyagerReturnOnlyIdleBudgetFacts t, VoyagerLocalActionBudgetFacts f)
    {
        var e = new NativeResumeDecisionEvidence(
            "return_only_native_idle", f.CurrentGameTick, f.NowUtc, true);
        e.Number("task_start_tick", t.StartedAtGameTick);
        e.Number("new_tick_cap", t.MaximumGameTicks);
        e.Number("original_spent_ticks", f.SpentGameTicks);
        e.Number("original_maximum_ticks", f.MaximumGameTicks);
        e.Number("original_return_limit_ticks", f.ReturnReserveGameTicks);
        e.Number("reserved_stop_and_entered601_ticks",
            VoyagerReturnOnlyRecoveryPolicy.StopAndTailGameTicks);
        return e;
    }
}
}
