/*
 * Two per-tick gates for a voyager move. VoyagerActiveMoveGroundGapPolicy takes one facts snapshot
 * per game tick. It rejects when premises or the tick sequence are unproved and clears the gap on
 * grounded ticks. An airborne gap continues only while tick limits, the journey's tick and wall
 * budgets, and energy funding all hold; otherwise it latches a stop. VoyagerCheckpointIdleHandoff
 * admits a post-physics checkpoint once binding, sequence and strict idle are proved, keeping only
 * the first failure. Its CheckObservationDeadline rejects when no admission arrives within two
 * seconds.
 */
using System;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety;

public sealed class VoyagerActiveMoveGroundGapPolicy
{
    public const int MaximumGapWorkGameTicks = 8;
    public const int MaximumDriftTransitionWorkGameTicks = 64;
    public const double MaximumStopWallPatienceSeconds = 5.0;

    // One wall second plus ceil(13 * fixed delta), capped at the maximum patience.
    public static double? StopWallPatience(double nativeFixedDeltaSeconds)
    {
        // Finite also rejects negatives, so null is returned for NaN, infinities, zero, negatives
        // and deltas above a quarter second.
        if (!Finite(nativeFixedDeltaSeconds) || nativeFixedDeltaSeconds <= 0 || nativeFixedDeltaSeconds > .25)
            return null;
        // At or below 1/60 s (with a small tolerance) the patience is exactly one second. For 0.02
        // s, 13 × 0.02 = 0.26 gives ceil 1 and a patience of 2.0. For 0.25 s, 3.25 gives ceil 4
        // and 5.0 is reached.
        return nativeFixedDeltaSeconds <= 1.0 / 60.0 + .000001 ? 1.0 :
            Math.Min(MaximumStopWallPatienceSeconds,
                1.0 + Math.Ceiling(13.0 * nativeFixedDeltaSeconds));
    }

    public long LastObservedGameTick { get; private set; }
    public long? GapStartedGameTick { get; private set; }
    public bool StopLatched { get; private set; }
    public bool Rejected { get; private set; }
    public string? BlockerCode { get; private set; }

    /// <summary>
    /// The start tick seeds LastObservedGameTick, so the first observation must be that tick plus
    /// one, or a grounded tick.
    /// </summary>
    public VoyagerActiveMoveGroundGapPolicy(long strictStartedGameTick)
    {
        if (strictStartedGameTick < 0) throw new ArgumentOutOfRangeException(nameof(strictStartedGameTick));
        LastObservedGameTick = strictStartedGameTick;
    }

    public VoyagerMoveGroundGapStep Observe(VoyagerActiveMoveGroundGapFacts facts)
    {
        // Rejected is checked before StopLatched and both are terminal: once set, every later call
        // returns the same step without reading facts.
        if (Rejected) return VoyagerMoveGroundGapStep.Rejected;
        if (StopLatched) return VoyagerMoveGroundGapStep.Stop;
        if (facts is null || !facts.ExactActiveStrictMove
            || !facts.NonGroundNativePremisesProved
            || !facts.ControlLeaseOpen
            || facts.GroundSphereHit is not {} hit || facts.OriginalJourney is null)
            return Reject("voyager_move_ground_gap_native_premises_unproved");
        var tick = facts.OriginalJourney.CurrentGameTick;
        // A repeated tick changes no state, so the same tick may be reported more than once.
        if (tick == LastObservedGameTick) return VoyagerMoveGroundGapStep.Duplicate;
        // A forward jump is accepted only when no gap is open and the tick is grounded outside
        // drift. Otherwise the tick must be exactly one past the last. The MaxValue guard keeps
        // the +1 from overflowing.
        if (tick < LastObservedGameTick || !((GapStartedGameTick is null
                && hit && !facts.NativeDriftModeObserved)
            || (LastObservedGameTick != long.MaxValue && tick == LastObservedGameTick + 1)))
            return Reject("voyager_move_ground_gap_sequence_unproved");
        LastObservedGameTick = tick;
        // A drift-mode tick counts as non-ground even when the sphere hits, so drift keeps a gap
        // open.
        if (hit && !facts.NativeDriftModeObserved)
        {
            GapStartedGameTick = null;
            return VoyagerMoveGroundGapStep.Grounded;
        }
        // The gap start is set only on the first non-ground tick and kept until a grounded tick
        // clears it.
        var started = GapStartedGameTick ?? (GapStartedGameTick = tick).Value;
        var continuationLimit = facts.NativeDriftModeObserved
            ? MaximumDriftTransitionWorkGameTicks
            : MaximumGapWorkGameTicks;
        // Stop after 8 non-ground active-move ticks, or after 64 drift ticks.
        if (tick - started >= continuationLimit || !facts.OriginalWorkWindowOpen
            || !OriginalBudgetAllows(facts, 1, 13, facts.StopWallPatienceSeconds
                + (1.0 / 60.0)) || !CanFund(facts, 14))
        {
            LatchStop("voyager_move_ground_gap_work_ended");
            return VoyagerMoveGroundGapStep.Stop;
        }
        return VoyagerMoveGroundGapStep.ContinueGap;
    }

    public void LatchStop(string reason)
    {
        StopLatched = true;
        // Reject and LatchStop share BlockerCode, so whichever reason arrives first is kept.
        BlockerCode ??= reason;
    }

    public VoyagerMoveGroundGapStep Reject(string reason)
    {
        Rejected = true;
        BlockerCode ??= reason;
        return VoyagerMoveGroundGapStep.Rejected;
    }

    public static bool CanFund(VoyagerActiveMoveGroundGapFacts? f, int ticks)
    {
        var j = f?.OriginalJourney;
        // Ticks must be 1–14 and core energy strictly positive. Every other energy value must be
        // known, finite and non-negative.
        if (j is null || ticks is < 1 or > 14 || !Known(f!.CoreEnergyJoules) || f.CoreEnergyJoules <= 0
            || !Known(f.PerNativeTickEnergyJoules) || !Known(j.AvailableLoadedEnergyJoules)
            || !Known(j.LockedReturnFloorJoules)) return false;
        var step = f.PerNativeTickEnergyJoules!.Value * ticks;
        var after = j.LockedReturnFloorJoules!.Value + step;
        // With 10 J per tick over 14 ticks, the step is 140 J. With a 1000 J floor, core needs at
        // least 140 J and loaded energy at least 1140 J.
        return Finite(step) && Finite(after) && f.CoreEnergyJoules >= step
            && j.AvailableLoadedEnergyJoules >= after;
    }

    public static bool OriginalBudgetAllows(
        VoyagerActiveMoveGroundGapFacts? f,
        int workTicks,
        int tailTicks,
        double requiredCleanupWallSeconds)
    {
        var j = f?.OriginalJourney;
        // Any unproved premise or out-of-range input fails closed. The warper count must cover one
        // plus the extra reserve.
        if (j is null || f is null
            || !f.ExactActiveStrictMove || !f.NonGroundNativePremisesProved
            || !f.ControlLeaseOpen || !j.ExactRemoteBinding || j.LastLandedGameTick is null
            || j.LastLandedGameTick < 0 || j.CurrentGameTick < j.LastLandedGameTick.Value
            || j.SpentGameTicks < 0 || j.MaximumGameTicks < 1
            || j.ReturnReserveGameTicks < 3600 || j.ReturnReserveGameTicks > 108000
            || j.OriginalExtraWarperReserve is < 0 or > 100
            || j.NativeWarperCount is null
            || j.NativeWarperCount.Value < 1 + j.OriginalExtraWarperReserve
            || workTicks is < 0 or > 1 || tailTicks is < 1 or > 13
            || j.NowUtc == default || j.JourneyDeadlineUtc == default
            || !Finite(requiredCleanupWallSeconds) || !Finite(f.StopWallPatienceSeconds)
            || f.StopWallPatienceSeconds < 1.0 || f.StopWallPatienceSeconds > MaximumStopWallPatienceSeconds
            || requiredCleanupWallSeconds > f.StopWallPatienceSeconds + (1.0 / 60.0))
            return false;
        // Summing in decimal avoids long overflow. The total is spent ticks, ticks since landing,
        // the work and tail ticks, and the return reserve.
        var nominal = (decimal)j.SpentGameTicks
            + j.CurrentGameTick - j.LastLandedGameTick.Value
            + workTicks + tailTicks + j.ReturnReserveGameTicks;
        // The wall check converts the reserve at 60 ticks per second. A 3600-tick reserve with 2 s
        // of cleanup needs more than 62 s before the deadline.
        return nominal <= j.MaximumGameTicks
            && (j.JourneyDeadlineUtc - j.NowUtc).TotalSeconds >
                j.ReturnReserveGameTicks / 60.0 + requiredCleanupWallSeconds;
    }

    /// <summary>True when a pause must be applied before the current tick.</summary>
    public static bool MustPauseBeforeCurrentTick(
        long armTick, long currentTick, DateTimeOffset armUtc, DateTimeOffset nowUtc, DateTimeOffset deadlineUtc)
    {
        // With arm tick 100, tick 111 needs no pause but 112 does. A pause is also forced by an
        // unset arm time, a clock earlier than the arm time, or a reached deadline.
        return armTick < 0 || currentTick < armTick || (decimal)currentTick - armTick is >= 12
            || armUtc == default || nowUtc < armUtc || nowUtc >= deadlineUtc;
    }

    private static bool Known(double? value)
        => value is { } number && Finite(number);

    private static bool Finite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
}

public sealed class VoyagerCheckpointIdleHandoff
{
    /// <summary>
    /// Holds the first failure only; once set, ObservePostPhysics returns immediately.
    /// </summary>
    private NativeResumeFailureSnapshot? _failure;

    public VoyagerCheckpointIdleHandoff(string actionId, long startedTick, DateTimeOffset startedUtc)
    {
        ActionId = actionId;
        StartedTick = LastObservedTick = startedTick;
        StartedUtc = startedUtc;
    }

    public string ActionId { get; }
    public long StartedTick { get; }
    public DateTimeOffset StartedUtc { get; }
    public long LastObservedTick { get; private set; }
    public bool Admitted { get; private set; }
    public long? AdmittedAtGameTick { get; private set; }
    /// <summary>Copy of the first recorded failure.</summary>
    public NativeResumeFailureSnapshot? FirstFailure => _failure?.Copy();

    /// <summary>Evaluate one checkpoint. Advances only when binding, sequence and strict idle are proved.</summary>
    public void ObservePostPhysics(
        long tick,
        DateTimeOffset now,
        bool? exactBinding,
        VoyagerRemoteIdleAdmissionDecision decision,
        NativeResumeDecisionEvidence evidence)
    {
        if (_failure is not null) return;
        evidence.NotReached("exact_checkpoint_idle_binding", "native501_sequence",
            "strict_idle", "healthy_takeover");
        // Because of short-circuit evaluation, the sequence Require runs only when the binding
        // Require passes. Ticks may repeat or advance by one. The two-second window applies only
        // until the first admission.
        if (!evidence.Require("exact_checkpoint_idle_binding", exactBinding)
            || !evidence.Require("native501_sequence", tick >= LastObservedTick
                && (decimal)tick - LastObservedTick <= 1 && now >= StartedUtc
                && (Admitted || (now - StartedUtc).TotalSeconds <= 2)))
        {
            Reject(evidence.Failure("return_only_checkpoint_idle_binding_unproved", null));
            return;
        }
        if (!evidence.Require("strict_idle", decision.Proved))
        {
            // The decision's own failure evidence is preferred over a generic one built from its
            // blocker code and capture stage.
            Reject(decision.FailureEvidence ?? evidence.Failure(
                decision.BlockerCode ?? "return_only_checkpoint_idle_unproved",
                decision.CaptureStage));
            return;
        }
        evidence.Require("healthy_takeover", true);
        LastObservedTick = tick;
        Admitted = true;
        // Only the first admitting tick is recorded; later admissions update only
        // LastObservedTick.
        AdmittedAtGameTick ??= tick;
    }

    public void Reject(NativeResumeFailureSnapshot failure)
    {
        // The failure is copied on store, and FirstFailure hands out a further copy.
        _failure ??= failure.Copy();
    }

    /// <summary>Rejects when no admission was observed within two seconds of the start.</summary>
    public void CheckObservationDeadline(long? tick, DateTimeOffset now)
    {
        // This must be polled by the caller. A clock earlier than the start also counts as past
        // the deadline, and any failure already recorded takes precedence.
        if (!Admitted && _failure is null && (now < StartedUtc || (now - StartedUtc).TotalSeconds > 2))
            Reject(NativeResumeDecisionEvidence.UnobservedFailure(
                "return_only_checkpoint_native501_not_observed",
                "checkpoint_idle_observer_wait", tick, now, "native501_observed"));
    }
}
