/*
 * Decides whether a remote voyager can be admitted to native idle, meaning it can fund a stop and
 * still keep its return reserve. Evaluate records energy and journey numbers as evidence, marks
 * every named check not reached, then requires them in order. In sequence it needs a clean native
 * capture, a proved movement cost and a journey, then a return-time check and four known energies.
 * Stop funding on core and loaded energy comes next. Last comes either the return-only budget or
 * the full journey budget. Failures from nested budgets are merged with this evaluation's evidence
 * before being returned.
 */
using System;

namespace Norretro.Bridge.Core.Safety;

public static class VoyagerRemoteIdleAdmissionPolicy
{
    /// <summary>
    /// Wall time allowed for the stop when reserving time before the journey deadline.
    /// </summary>
    public const double StopWallSeconds = 1d;

    public static VoyagerRemoteIdleAdmissionDecision Blocked(string code, string captureStage = null, string captureExceptionType = null)
        => new() { BlockerCode = code, CaptureStage = captureStage, CaptureExceptionType = captureExceptionType };

    /// <summary>
    /// Stores a copy of the failure, so later changes to the caller's snapshot do not alter the
    /// decision.
    /// </summary>
    public static VoyagerRemoteIdleAdmissionDecision Blocked(Norretro.Contracts.Players.NativeResumeFailureSnapshot failure)
        => new() { BlockerCode = failure.Code, FailureEvidence = failure.Copy() };

    /// <summary>
    /// Adds the current leg's ticks to the spent total unless that leg is already counted. Example:
    /// spent 100, started 500 and observed 800 gives 400. A leg observed before its start adds 0.
    /// Negative inputs give null.
    /// </summary>
    public static long? ProjectSpentGameTicks(long spentGameTicks, long startedGameTick, long observedGameTick, bool legAlreadyAccounted)
    {
        if (spentGameTicks < 0 || startedGameTick < 0 || observedGameTick < 0)
            return null;
        var projected = (decimal)spentGameTicks + (legAlreadyAccounted
            ? 0m : System.Math.Max(0m, (decimal)observedGameTick - startedGameTick));
        // The sum is done in decimal, so a result above long.MaxValue gives null instead of
        // wrapping.
        return projected <= long.MaxValue ? (long)projected : null;
    }

    public static VoyagerRemoteIdleAdmissionDecision Evaluate(VoyagerRemoteIdleAdmissionFacts facts, string captureStage)
    {
        var decision = Evaluate(facts);
        // The stage is set after evaluation, so it is attached to proved and blocked decisions
        // alike.
        decision.CaptureStage = captureStage;
        return decision;
    }

    public static VoyagerRemoteIdleAdmissionDecision Evaluate(VoyagerRemoteIdleAdmissionFacts facts)
    {
        if (facts == null) throw new ArgumentNullException(nameof(facts));
        var journey = facts.JourneyBudget;
        var move = facts.MovementReserve;
        var evidence = new NativeResumeDecisionEvidence(
            "native_idle_admission", journey?.CurrentGameTick, journey?.NowUtc, factsObserved: true);
        // A missing value stays null in the evidence, while a present value must also be finite
        // and non-negative.
        bool? Observed(double? value) => value.HasValue ? Known(value) : (bool?)null;
        VoyagerRemoteIdleAdmissionDecision Fail(string code)
            => Blocked(evidence.Failure(code));
        // Copies this evaluation's values and predicates into the nested failure only where that
        // key is absent, so the nested entries win. The passed snapshot is changed in place before
        // being copied into the decision.
        VoyagerRemoteIdleAdmissionDecision Nested(Norretro.Contracts.Players.NativeResumeFailureSnapshot failure)
        {
            var outer = evidence.Failure(failure.Code);
            foreach (var value in outer.Values)
                if (!failure.Values.ContainsKey(value.Key)) failure.Values[value.Key] = value.Value;
            foreach (var predicate in outer.Predicates)
                if (!failure.Predicates.ContainsKey(predicate.Key)) failure.Predicates[predicate.Key] = predicate.Value;
            return Blocked(failure);
        }
        evidence.Number("core_j", facts.CoreEnergyJoules);
        evidence.Number("loaded_j", journey?.AvailableLoadedEnergyJoules);
        evidence.Number("return_floor_j", journey?.LockedReturnFloorJoules);
        evidence.Number("per_tick_j", move?.PerNativeTickEnergyJoules);
        evidence.Number("original_spent_ticks", journey?.SpentGameTicks);
        evidence.Number("original_maximum_ticks", journey?.MaximumGameTicks);
        evidence.Number("original_return_ticks", journey?.ReturnReserveGameTicks);
        evidence.Number("warpers", journey?.NativeWarperCount);
        // Every check is marked not reached first, so the first failure leaves all later checks
        // recorded as not reached.
        evidence.NotReached("native_capture", "movement_cost", "journey_observed",
            "return_wall_reserved", "core_energy_observed", "loaded_energy_observed", "return_floor_observed",
            "tick_cost_observed", "stop_cost_finite", "core_stop_funded", "loaded_stop_funded", "native_stop_funding",
            "original_journey_budget");
        // A capture blocker code is passed through unchanged as the decision's code.
        if (!evidence.Require("native_capture", facts.NativeBlockerCode == null))
            return Fail(facts.NativeBlockerCode!);
        if (!evidence.Require("movement_cost", move?.Proved))
            return Fail(move?.BlockerCode ?? "remote_idle_movement_cost_unproved");
        if (!evidence.Require("journey_observed", journey != null))
            return Fail("remote_idle_journey_unproved");
        var returnOnly = facts.ReturnOnlyBudget;
        // When a return-only budget exists, its own time check replaces the return wall test.
        // Otherwise the deadline must be more than the return ticks divided by 60, plus 1 stop
        // second, plus one tick, away. Example: 3600 ticks gives more than about 61.017 seconds.
        if (returnOnly != null)
        {
            var returnFailure = VoyagerReturnOnlyIdleBudget.TimeFailure(returnOnly, journey!);
            if (returnFailure != null) return Nested(returnFailure);
        }
        else if (!evidence.Require(
            "return_wall_reserved",
            (journey!.JourneyDeadlineUtc - journey.NowUtc).TotalSeconds
                > journey.ReturnReserveGameTicks / 60d + StopWallSeconds + 1d / 60d))
        {
            return Fail("remote_idle_return_wall_reserve_insufficient");
        }
        if (!evidence.Require("core_energy_observed", Observed(facts.CoreEnergyJoules))
            || !evidence.Require("loaded_energy_observed", Observed(journey.AvailableLoadedEnergyJoules))
            || !evidence.Require("return_floor_observed", Observed(journey.LockedReturnFloorJoules))
            || !evidence.Require("tick_cost_observed", Observed(move.PerNativeTickEnergyJoules)))
        {
            return Fail("remote_idle_energy_unknown");
        }
        // The stop costs the per-tick energy times the walk policy's stop tick count. Loaded
        // energy must cover that cost on top of the locked return floor.
        var stopCore = move.PerNativeTickEnergyJoules!.Value * VoyagerLocalWalkReservePolicy.StopGameTicks;
        var stopLoaded = journey.LockedReturnFloorJoules!.Value + stopCore;
        evidence.Number("stop_core_required_j", stopCore);
        evidence.Number("stop_loaded_required_j", stopLoaded);
        if (!evidence.Require("stop_cost_finite", Finite(stopCore) && Finite(stopLoaded)))
            return Fail("remote_idle_energy_overflow");
        // Core energy must be strictly positive even when the stop cost is zero.
        if (!evidence.Require("core_stop_funded",
                facts.CoreEnergyJoules > 0d && facts.CoreEnergyJoules >= stopCore))
            return Fail("remote_idle_core_stop_reserve_insufficient");
        if (!evidence.Require("loaded_stop_funded", journey.AvailableLoadedEnergyJoules >= stopLoaded))
            return Fail("remote_idle_loaded_stop_reserve_insufficient");
        // After the direct comparisons, the walk reserve policy must also agree that the stop can
        // be funded from the same four inputs.
        if (!evidence.Require("native_stop_funding", VoyagerLocalWalkReservePolicy.CanFund(facts.CoreEnergyJoules, journey.AvailableLoadedEnergyJoules,
                journey.LockedReturnFloorJoules, move.PerNativeTickEnergyJoules, VoyagerLocalWalkReservePolicy.StopGameTicks)))
        {
            return Fail("remote_idle_stop_reserve_unproved");
        }
        // A return-only budget is checked in strict idle mode and replaces the full journey budget
        // evaluation.
        if (facts.ReturnOnlyBudget != null)
        {
            var failure = VoyagerReturnOnlyIdleBudget.ReserveFailure(facts.ReturnOnlyBudget, journey, requireStrictIdle: true);
            if (failure != null) return Nested(failure);
            return new VoyagerRemoteIdleAdmissionDecision { Proved = true };
        }
        // Without a return-only budget, the whole original journey budget must prove, and its
        // blocker code is passed through.
        var budget = VoyagerLocalActionBudgetPolicy.Evaluate(journey);
        if (!evidence.Require("original_journey_budget", budget.Proved))
            return Fail(budget.BlockerCode ?? "remote_idle_journey_unproved");
        return new VoyagerRemoteIdleAdmissionDecision { Proved = true };
    }

    private static bool Known(double? value) => value.HasValue && Finite(value.Value);
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
}
