/*
 * Decides whether a paused, owned world save may go ahead by checking a stream of native
 * observations. OwnedWorldResumeSourceSelector separately picks a resume source from write times
 * and ticks. Observe builds a stable binding once two distinct render frames agree on world and
 * fingerprint. TryBind and Validate then check a current observation against that binding.
 * Rejections become NativeResumeFailureSnapshot records: the guard keeps its latest one and a
 * binding keeps only its first. Blockers, frame regressions and binding changes clear the guard's
 * state, so observing must start again before the next bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Players;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety;

public static class OwnedWorldResumeSourceSelector
{
    /// <summary>
    /// Quarantine recovery only considers the last-exit save; otherwise only the owned primary is
    /// considered. Lifted comparisons against null are false, so a missing time or tick yields
    /// None.
    /// </summary>
    public static OwnedWorldResumeSourceKind Select(
        bool quarantineRecovery,
        long minimumGameTick,
        DateTimeOffset ticketIssuedAtUtc,
        DateTimeOffset? lastExitWrittenAtUtc,
        long? lastExitGameTick,
        DateTimeOffset? ownedPrimaryWrittenAtUtc,
        long? ownedPrimaryGameTick,
        TimeSpan timestampTolerance)
    {
        if (minimumGameTick < 0) throw new ArgumentOutOfRangeException(nameof(minimumGameTick));
        if (timestampTolerance < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timestampTolerance));
        // Tolerance admits writes slightly older than the ticket. With a 5 s tolerance, a write 3
        // s before issue passes and one 6 s before fails.
        var minimumUtc = ticketIssuedAtUtc - timestampTolerance;
        if (quarantineRecovery && lastExitWrittenAtUtc >= minimumUtc && lastExitGameTick >= minimumGameTick)
            return OwnedWorldResumeSourceKind.LastExit;
        if (!quarantineRecovery && ownedPrimaryWrittenAtUtc >= minimumUtc && ownedPrimaryGameTick >= minimumGameTick)
            return OwnedWorldResumeSourceKind.OwnedPrimary;
        return OwnedWorldResumeSourceKind.None;
    }
}

public sealed class PausedOwnedSaveObservation
{
    public object World { get; set; } = null!;
    public string SessionId { get; set; } = null!;
    public string OwnedSaveName { get; set; } = null!;
    public string NativeVersion { get; set; } = null!;
    public int PlanetId { get; set; }
    public long Revision { get; set; }
    public long GameTick { get; set; }
    public int RenderFrame { get; set; }
    public bool? NativePaused { get; set; }
    public string? QuarantineActionId { get; set; }
    public string? QuarantineReason { get; set; }
    public string? Blocker { get; set; }
    public string? FirstFailedPredicate { get; set; }
    public DateTimeOffset? CapturedAtUtc { get; set; }
    public Dictionary<string, string> Predicates { get; set; } = new();

    /// <summary>
    /// MemberwiseClone shares World and the strings but gets its own Predicates dictionary, so
    /// later edits to the source dictionary do not reach the copy.
    /// </summary>
    internal PausedOwnedSaveObservation Copy()
    {
        var copy = (PausedOwnedSaveObservation)MemberwiseClone();
        copy.Predicates = new(Predicates);
        return copy;
    }
    /// <summary>
    /// RenderFrame, World, pause state and predicates are excluded, so observations from different
    /// frames can share a fingerprint.
    /// </summary>
    internal string Fingerprint => CanonicalStateHash.Combine("paused-owned-save-v1",
        SessionId, OwnedSaveName, NativeVersion, PlanetId, Revision, GameTick, QuarantineActionId!, QuarantineReason!);
}

public sealed class PausedOwnedSaveBinding
{
    private NativeResumeFailureSnapshot? _failure;
    /// <summary>
    /// Stores a copy, so later changes to the caller's observation cannot alter what was bound.
    /// </summary>
    internal PausedOwnedSaveBinding(PausedOwnedSaveObservation observation) => Observation = observation.Copy();
    internal PausedOwnedSaveObservation Observation { get; }
    public long GameTick => Observation.GameTick;
    public string Fingerprint => Observation.Fingerprint;
    public NativeResumeFailureSnapshot? FirstFailure => _failure?.Copy();
    /// <summary>
    /// The ??= keeps only the first failure and ignores later ones.
    /// </summary>
    internal void RetainFailure(NativeResumeFailureSnapshot failure) => _failure ??= failure.Copy();
    public void RecordNativeSaveFailure(NativeResumeFailureSnapshot failure) => RetainFailure(failure);
    /// <summary>
    /// Drops the quarantine blocker carrying this binding's reason only when exactly one exists.
    /// For example, [Q(reason), X] becomes [X], but two such Q blockers are both kept.
    /// </summary>
    public IReadOnlyList<WriteBlocker> RemainingBlockers(IReadOnlyList<WriteBlocker> blockers) =>
        blockers.Count(b => b.Code == "WRITE_SUBSYSTEM_QUARANTINED" && b.Message == Observation.QuarantineReason) == 1
            ? blockers.Where(b => b.Code != "WRITE_SUBSYSTEM_QUARANTINED" || b.Message != Observation.QuarantineReason).ToArray()
            : blockers.ToArray();
}

/// <summary>Requires a fresh render-frame tail.</summary>
public sealed class PausedOwnedSaveGuard
{
    private PausedOwnedSaveObservation? _previous;
    private PausedOwnedSaveBinding? _stable;
    private NativeResumeFailureSnapshot? _lastFailure;
    public NativeResumeFailureSnapshot? LastFailure => _lastFailure?.Copy();

    public void Observe(PausedOwnedSaveObservation current)
    {
        // A blocked observation clears both the previous frame and the binding.
        if (Blocker(current) is not null) { Reset(); return; }
        if (_previous is { RenderFrame: var previousFrame })
        {
            if (current.RenderFrame < _previous.RenderFrame) { Reset(); return; }
            // Repeats of the same frame are ignored, so a binding needs a later frame. For
            // example, frames 10 then 11 that match create a binding from frame 11, and a matching
            // frame 12 keeps that same object.
            if (current.RenderFrame == previousFrame) return;
            // A mismatch drops the binding, but the current observation still becomes the previous
            // one, so the next matching frame can rebuild it.
            _stable = Matches(_previous, current) ? _stable ?? new PausedOwnedSaveBinding(current) : null;
        }
        _previous = current.Copy();
    }

    public bool TryBind(PausedOwnedSaveObservation current, out PausedOwnedSaveBinding? binding, out string? rejection)
    {
        binding = null;
        // Checks run in order: blocker, no binding, changed binding, then older frame. An empty
        // string means success.
        rejection = Blocker(current) ?? (_stable is null ? "paused_save_tail_not_observed" :
            !Matches(_stable.Observation, current) ? "paused_save_binding_changed" :
            current.RenderFrame < _stable.Observation.RenderFrame ? "paused_save_observation_out_of_order" : "");
        // A missing tail does not reset, so a pending previous frame survives until the next
        // Observe.
        if (rejection is { Length: > 0 } && rejection != "paused_save_tail_not_observed") Reset();
        // An observation's own FirstFailedPredicate takes precedence over the computed rejection
        // in the recorded failure.
        if (rejection is { Length: > 0 })
        { _lastFailure = Failure(current, "STALE_STATE", current.FirstFailedPredicate ?? rejection, "paused_owned_save_prepare_or_commit"); return false; }
        _lastFailure = null;
        binding = _stable!;
        return true;
    }
    public bool Validate(PausedOwnedSaveBinding binding, PausedOwnedSaveObservation current, out string? rejection)
    {
        // Once a binding holds a failure, it is rejected with that predicate without checking
        // again.
        if (binding.FirstFailure is { } failure) { rejection = failure.FirstFailedPredicate; return false; }
        bool result = TryBind(current, out var fresh, out rejection);
        // Every failed TryBind sets _lastFailure, so it is non-null here.
        if (!result) binding.RetainFailure(_lastFailure!);
        // Reference comparison: a different object means the guard reset and rebuilt its binding
        // after this one was prepared.
        if (result && fresh != binding)
        {
            rejection = "paused_save_prepared_binding_expired";
            binding.RetainFailure(Failure(current, "STALE_STATE", rejection, "paused_owned_save_commit"));
            return false;
        }
        return result;
    }
    private void Reset() { _previous = null; _stable = null; }
    /// <summary>
    /// The failing predicate takes the observation's value when present. Otherwise it is "unknown"
    /// for the two not-observed cases and "false" for the rest.
    /// </summary>
    internal static NativeResumeFailureSnapshot Failure(PausedOwnedSaveObservation observation,
        string code, string predicate, string stage) => new()
        {
            Code = code, FirstFailedPredicate = predicate, Stage = stage, FactsState = "observed",
            CapturedAtGameTick = observation.GameTick, CapturedAtUtc = observation.CapturedAtUtc,
            Predicates = new(observation.Predicates)
            {
                [predicate] = observation.Predicates.TryGetValue(predicate, out var value) ? value :
                    predicate == "paused_save_pause_not_observed" ||
                    predicate == "paused_save_tail_not_observed" ? "unknown" : "false",
                ["native_save"] = "not_reached"
            },
            Observations = new()
            {
                ["native_pause"] = observation.NativePaused is null ? "unknown" :
                    observation.NativePaused.Value ? "true" : "false",
                ["ground"] = "not_observed", ["physical_idle"] = "not_observed"
            },
            Values = new()
            {
                ["observed_game_tick"] = observation.GameTick, ["render_frame"] = observation.RenderFrame,
                ["native_ticks_requested"] = 0, ["original_journey_remaining_ticks"] = null
            }
        };
    /// <summary>
    /// World is compared by reference through object ==.
    /// </summary>
    private static bool Matches(PausedOwnedSaveObservation a, PausedOwnedSaveObservation b) =>
        a.World == b.World && a.Fingerprint == b.Fingerprint;
    /// <summary>
    /// An explicit Blocker wins, then unknown pause, then not paused, then missing identity or
    /// quarantine fields.
    /// </summary>
    private static string? Blocker(PausedOwnedSaveObservation o) => o.Blocker ?? (o.NativePaused is null ? "paused_save_pause_not_observed" :
        !o.NativePaused.Value ? "paused_save_native_not_paused" :
        o.World is null || string.IsNullOrWhiteSpace(o.SessionId) || string.IsNullOrWhiteSpace(o.OwnedSaveName) ||
            string.IsNullOrWhiteSpace(o.NativeVersion) || o.PlanetId <= 0 || o.GameTick < 0 || o.RenderFrame < 0 ||
            string.IsNullOrWhiteSpace(o.QuarantineActionId) || string.IsNullOrWhiteSpace(o.QuarantineReason) ?
            "paused_save_identity_or_quarantine_unproved" : null);
}
