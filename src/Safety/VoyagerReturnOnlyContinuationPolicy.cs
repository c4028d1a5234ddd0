/*
 * Decides whether a saved return-only task may be continued, in three gates that each build a
 * NativeResumeDecisionEvidence record. RequestFailure checks the incoming prepare request, and
 * ValidateRequest turns its verdict into a caller message. Evaluate judges the source facts and
 * yields the remaining task ticks and effective wall deadline. EchoFailure checks that the
 * prepared plan repeats that request and keeps the return-only limits. Each gate records its
 * numbers, marks every check as not reached, then requires the checks in order, stopping at the
 * first that does not pass; a null result means the gate passed.
 */
using System;
using System.Linq;
using Norretro.Contracts.Players;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// A saved, home-owned return-only operation is a different continuity
/// surface from raw local save/load. It intentionally has no replay
/// fingerprint, rollback or charging grant.
/// </summary>
public static class VoyagerReturnOnlyContinuationPolicy
{
    /// <summary>
    /// The same value must appear both as the request's RecoveryScope and as the scope echoed back
    /// in the prepared plan.
    /// </summary>
    public const string Scope = "recover_and_return_only";

    /// <summary>
    /// Bounds only a newly proposed wall deadline, measured from now: 3600 seconds, so a proposal
    /// one hour ahead passes and one second later fails. An original deadline used as fallback is
    /// not held to this limit.
    /// </summary>
    public const int MaximumWallSeconds = 3600;

    /// <summary>
    /// Takes the plan p and its ReturnOnlyContinuation preview as possibly null and the request r
    /// as present. Returns null only when every echo check passes, otherwise a snapshot with code
    /// BRIDGE_NOT_READY.
    /// </summary>
    public static NativeResumeFailureSnapshot EchoFailure(
        PrepareOwnedWorldResumeRequest r,
        PreparedOwnedWorldResumePlan p,
        DateTimeOffset now)
    {
        const string stage = "return_only_continuation_echo";
        var e = new NativeResumeDecisionEvidence(stage, null, now, true);
        // When p or its preview is missing, the checks that depend on them get null rather than
        // false, so the evidence shows them as unobserved.
        var preview = p?.ReturnOnlyContinuation;
        e.Number("requested_source_tick", r.ExpectedRecoveryGameTick);
        e.Number("returned_source_tick", preview?.SourceGameTick);
        e.Number("original_task_maximum_ticks", preview?.OriginalMaximumGameTicks);
        e.Number("remaining_task_ticks", preview?.RemainingGameTicks);
        // Recorded only when the plan carries an effective deadline; a deadline already past gives
        // a negative number of seconds.
        e.Number("remaining_wall_seconds",
            p?.EffectiveRecoveryDeadlineUtc is { } deadline
                ? (deadline - now).TotalSeconds : null);
        e.Number("requested_charge_ticks", r.MaximumChargeGameTicks);
        e.Number("returned_charge_ticks", p?.MaximumChargeGameTicks);
        e.Number("returned_charge_seconds", p?.MaximumChargeWallSeconds);
        // The order of this array is the order of evaluation. The first entry reruns
        // RequestFailure, so a plan is accepted only for a valid request. The plan must be
        // prepared, use the same mode and evidence version 1, carry a single-use token and match
        // the expected tick as both candidate and minimum. It must grant no charge, use one
        // non-empty game version, and await a canonical confirmation digest with commit not yet
        // allowed. The preview must keep the task tick cap and a positive remaining count, and its
        // deadline must match the plan's and the request's. Every other recovery authority must be
        // absent.
        var checks = new[]
        {
            ("exact_return_continuation_request",
                (bool?)(RequestFailure(r) is null)),
            ("returned_plan_observed", (bool?)(p is not null)),
            ("prepared", p?.Prepared),
            ("exact_mode",
                p is null ? null : (bool?)(p.RecoveryMode == r.RecoveryMode)),
            ("typed_evidence_version",
                p is null ? null : (bool?)(p.RecoveryEvidenceVersion == 1)),
            ("single_use_plan_observed",
                p is null ? null : (bool?)(!string.IsNullOrWhiteSpace(p.PlanToken))),
            ("exact_source_tick",
                p?.CandidateGameTick is null ? null
                    : (bool?)(p.CandidateGameTick == r.ExpectedRecoveryGameTick
                    && p.MinimumGameTick == r.ExpectedRecoveryGameTick)),
            ("original_journey_window_observed",
                (bool?)(p?.OriginalJourneyDeadlineUtc.HasValue)),
            ("exact_return_only_scope",
                p is null ? null : (bool?)(p.RecoveryScope == Scope)),
            ("no_charging_grant",
                p is null ? null : (bool?)(p.NewChargingProhibited
                    && p.MaximumChargeGameTicks == 0 && p.MaximumChargeWallSeconds == 0
                    && !p.NativeChargeFeasibilityRequiresFreshCapture)),
            ("exact_native_version",
                p is null ? null : (bool?)(
                    !string.IsNullOrEmpty(p.SourceGameVersion)
                    && p.SourceGameVersion == p.TargetGameVersion)),
            ("exact_embedded_identity", p?.ExactEmbeddedIdentityVerified),
            ("digest_confirmation_required",
                p is null ? null : (bool?)(p.UserConfirmationRequired
                    && !p.CommitAllowedNow
                    && OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(p.ConfirmationDigest))),
            ("typed_return_preview_observed",
                p is null ? null : (bool?)(preview is not null)),
            ("original_task_observed",
                preview is null ? null : (bool?)(!string.IsNullOrWhiteSpace(preview.OriginalTaskId))),
            ("exact_preview_source_tick",
                preview is null ? null : (bool?)(preview.SourceGameTick == r.ExpectedRecoveryGameTick)),
            ("original_tick_cap",
                preview is null ? null : (bool?)(preview.OriginalMaximumGameTicks >= VoyagerReturnOnlyRecoveryPolicy.MinimumTotalGameTicks
                    && preview.OriginalMaximumGameTicks <= VoyagerReturnOnlyRecoveryPolicy.MaximumGameTicks)),
            ("remaining_original_ticks",
                preview is null ? null : (bool?)(preview.RemainingGameTicks > 0
                    && preview.RemainingGameTicks <= preview.OriginalMaximumGameTicks
                    && !preview.NewTicksGranted)),
            ("original_task_window_observed",
                preview is null ? null : (bool?)(preview.OriginalDeadlineUtc != default
                    && preview.OriginalDeadlineUtc.Offset == TimeSpan.Zero)),
            ("effective_window_observed",
                (bool?)(p?.EffectiveRecoveryDeadlineUtc.HasValue)),
            ("exact_effective_window",
                preview is null || p is null ? null
                    : (bool?)(preview.EffectiveDeadlineUtc == p.EffectiveRecoveryDeadlineUtc
                    && (r.RecoveryDeadlineUtc is null
                        || preview.EffectiveDeadlineUtc == r.RecoveryDeadlineUtc))),
            ("exact_wall_authority_disclosure",
                preview is null ? null : (bool?)(
                    preview.NewWallAuthorityRequired
                        == r.RecoveryDeadlineUtc.HasValue)),
            ("no_other_recovery_authority",
                p is null ? null : (bool?)(!p.OpensSavedWorldOnly
                    && !p.PreviousAutomationRemainsStopped
                    && !p.RemotePrimaryRecoveryAuthorizationUsed
                    && !p.CompletedRemoteLastExitContinuationUsed
                    && !p.FailedRemoteLastExitReauthorizationUsed
                    && !p.PriorActionTerminalCompletionAttested
                    && !p.PriorActionTerminalFailureAttested
                    && !p.PriorFailedResumeProvenanceUsed
                    && !p.PriorFailedResumeV2ProvenanceUsed
                    && !p.PriorFailedResumeV3ProvenanceUsed
                    && !p.LegacyLocalMoveUnknownProvenanceUsed
                    && p.InheritedWindowConfirmedAtUtc == null))
        };
        // Besides its own checks, the evidence lists the later stages (commit confirmation, load,
        // idle, return home, save) as not reached, because this gate stops before any of them.
        e.NotReached(checks.Select(c => c.Item1).Concat(
        [
            "owner_commit_confirmation",
            "native_load",
            "native_idle",
            "home_return",
            "home_save"
        ]).ToArray());
        foreach (var (name, value) in checks)
        {
            // Require records the outcome of each named check. The loop returns at the first one
            // that does not pass, so the checks after it stay marked not reached.
            if (!e.Require(name, value))
                return e.Failure("BRIDGE_NOT_READY");
        }

        return null;
    }

    /// <summary>
    /// Any request failure collapses into one fixed explanatory message. The detailed failing check
    /// name is kept only in the RequestFailure snapshot, which this method discards.
    /// </summary>
    public static string ValidateRequest(PrepareOwnedWorldResumeRequest r)
        => RequestFailure(r) is null
            ? null
            : "Return-only continuation requires the current credential, exact saved tick and return-only scope; confirmation belongs to commit. Tick grants, charging, rollback and prior-action outcome claims are unavailable.";

    public static NativeResumeFailureSnapshot RequestFailure(PrepareOwnedWorldResumeRequest r)
    {
        const string stage = "return_only_continuation_request";
        // No clock is passed at request time, since none of these checks depends on the time.
        var e = new NativeResumeDecisionEvidence(stage, null, null, true);
        e.Number("expected_source_tick", r.ExpectedRecoveryGameTick);
        e.Number("requested_charge_ticks", r.MaximumChargeGameTicks);
        e.Number("requested_charge_seconds", r.MaximumChargeWallSeconds);
        // The request must name the return-only mode and the matching scope, and it must still be
        // unconfirmed, because confirmation happens at commit. It must carry a non-blank
        // credential of at most 256 characters and a known tick of zero or more. It must not
        // accept lost progress or ask for a minimum tick, and it must request zero charge ticks
        // and seconds. It must make no claim about the prior action's outcome and carry no prior
        // token, fingerprints or legacy evidence.
        var checks = new[]
        {
            ("explicit_return_continuation_mode", r.RecoveryMode == "resume_return_only_task"),
            ("prepare_unconfirmed", !r.UserConfirmedInConversation),
            ("credential_supplied",
                !string.IsNullOrWhiteSpace(r.ResumeToken) && r.ResumeToken.Length <= 256),
            ("return_only_scope", r.RecoveryScope == Scope),
            ("exact_expected_tick_supplied", r.ExpectedRecoveryGameTick.HasValue
                && r.ExpectedRecoveryGameTick >= 0),
            ("no_rollback_request", !r.AcceptUnstoredProgressLoss && !r.MinimumRecoveryGameTick.HasValue),
            ("no_charging_grant", r.MaximumChargeGameTicks == 0 && r.MaximumChargeWallSeconds == 0),
            ("no_prior_outcome_claim",
                r.PriorActionKnownTerminalFailed is null
                && r.PriorActionKnownTerminalCompleted is null),
            ("no_predecessor_replay",
                string.IsNullOrEmpty(r.PriorConsumedResumeToken)
                && string.IsNullOrEmpty(r.PriorSourceFingerprint)
                && string.IsNullOrEmpty(r.PriorLegacySourceFingerprint)
                && string.IsNullOrEmpty(r.PriorIntermediateSourceFingerprint)),
            ("no_legacy_context",
                string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint)
                && string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson)
                && string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash))
        };
        // The later stages named here are not run by this validation, and they stay marked not
        // reached in a request failure.
        e.NotReached(checks.Select(c => c.Item1).Concat(
            [
                "protected_files",
                "native_load",
                "strict_idle",
                "home_return"
            ]).ToArray());
        foreach (var (name, value) in checks)
        {
            if (!e.Require(name, value))
                return e.Failure("return_only_continuation_request_invalid");
        }

        return null;
    }

    /// <summary>
    /// Evaluates the facts in a fixed order: provenance, preserved boundary, exact saved tick, tick
    /// budget, clock, then wall window. The first group that fails gives the failure code.
    /// </summary>
    public static VoyagerReturnOnlyContinuationDecision Evaluate(
        VoyagerReturnOnlyContinuationFacts f)
    {
        var e = new NativeResumeDecisionEvidence(
            "return_only_continuation_source", null, f.NowUtc, true);
        e.Number("source_tick", f.SourceGameTick);
        e.Number("primary_tick", f.PrimaryGameTick);
        e.Number("credential_minimum_tick", f.CredentialMinimumGameTick);
        e.Number("preserved_boundary_tick", f.PreservedBoundaryGameTick);
        e.Number("original_task_start_tick", f.TaskStartedAtGameTick);
        e.Number("original_task_maximum_ticks", f.OriginalMaximumGameTicks);
        // Computed before any check so that every failed decision can still report how many task
        // ticks remain; the result may be null, which later fails remaining_return_ticks.
        var remaining = VoyagerReturnOnlyRecoveryPolicy.RemainingTicks(
            f.TaskStartedAtGameTick, f.OriginalMaximumGameTicks,
            f.SourceGameTick);
        // Every failure decision carries the remaining ticks and the failure snapshot.
        // SourceEligible keeps its default value, which is set to true only in the success result.
        VoyagerReturnOnlyContinuationDecision Failed(string code)
            => new()
            {
                RemainingGameTicks = remaining,
                FirstFailure = e.Failure(code)
            };
        e.Number("remaining_task_ticks", remaining);
        // The names listed here cover this gate's checks and the later stages, so that a failure
        // shows how far the decision got. The preserved-boundary checks are not listed because
        // they run only when a boundary tick is present.
        e.NotReached([
            "owned_native", "task_session",
            "original_checkpoint_witness", "original_journal",
            "no_pending_recovery", "remote_return_phase",
            "complete_files", "source_tick_observed",
            "primary_tick_observed", "credential_minimum_observed",
            "source_equals_credential_minimum", "primary_not_newer",
            "original_task_cap", "remaining_return_ticks",
            "wall_clock_observed", "new_wall_window_finite",
            "wall_return_and_stop_reserved",
            "owner_commit_confirmation", "native_load",
            "native_idle", "home_return", "home_save"
        ]);

        // The || chain short-circuits, so only the first unmet provenance fact is recorded as
        // failed and the rest stay not reached.
        if (!e.Require("owned_native", f.ExactOwnedNative)
            || !e.Require("no_pending_recovery", f.NoPendingRecovery)
            || !e.Require("task_session",
                f.ExactTaskCredentialSession)
            || !e.Require(
                "original_checkpoint_witness",
                f.OriginalCheckpointWitness)
            || !e.Require("original_journal", f.JournalBound)
            || !e.Require(
                "remote_return_phase", f.RemoteReturnPhase)
            || !e.Require("complete_files", f.CompleteSourceFiles))
        {
            return Failed(
                "return_only_continuation_provenance_unproved");
        }

        // Runs only when a preserved boundary tick exists. That boundary must have a proven
        // receipt and must not be below the credential minimum. If the credential minimum is null,
        // the lifted >= comparison yields false, so the check fails.
        if (f.PreservedBoundaryGameTick.HasValue
            && (!e.Require(
                    "preservation_receipt_bound",
                    f.PreservedBoundaryProved)
                || !e.Require(
                    "preservation_not_older_than_credential",
                    f.PreservedBoundaryGameTick >=
                        f.CredentialMinimumGameTick)))
        {
            return Failed(
                "return_only_preserved_boundary_unproved");
        }
        // The source save must sit exactly on this tick. For example, with a credential minimum of
        // 5000 and a preserved boundary of 5200, only a source tick of 5200 passes.
        var requiredBoundary = f.PreservedBoundaryGameTick
            ?? f.CredentialMinimumGameTick;

        // The primary save may be older than the source or equal to it, never newer; for example,
        // source 5200 with primary 5100 passes, but primary 5300 fails.
        if (!e.Require("source_tick_observed",
                f.SourceGameTick.HasValue ? true : null)
            || !e.Require("primary_tick_observed",
                f.PrimaryGameTick.HasValue ? true : null)
            || !e.Require(
                "credential_minimum_observed",
                f.CredentialMinimumGameTick.HasValue ? true : null)
            || !e.Require(
                "source_equals_credential_minimum",
                f.SourceGameTick >= 0
                && f.SourceGameTick == requiredBoundary)
            || !e.Require(
                "primary_not_newer",
                f.PrimaryGameTick >= 0
                && f.PrimaryGameTick <= f.SourceGameTick))
        {
            return Failed(
                "return_only_continuation_exact_saved_boundary_required");
        }

        // FlightTicks derives the ticks usable for the return flight from the remaining task ticks
        // and the original return limit. At least 3600 of them are needed below.
        var flightTicks = VoyagerReturnOnlyRecoveryPolicy
            .FlightTicks(remaining, f.OriginalReturnLimitGameTicks);
        if (!e.Require(
                "original_task_cap",
                f.OriginalMaximumGameTicks >= VoyagerReturnOnlyRecoveryPolicy.MinimumTotalGameTicks
                && f.OriginalMaximumGameTicks <= VoyagerReturnOnlyRecoveryPolicy.MaximumGameTicks)
            || !e.Require(
                "remaining_return_ticks",
                remaining.HasValue && flightTicks >= 3600))
        {
            return Failed(
                "return_only_continuation_ticks_exhausted");
        }

        // A proposed new deadline takes precedence. Without one, the task's original deadline is
        // reused and the finite-window check below is skipped.
        var deadline = f.ProposedWallDeadlineUtc ?? f.OriginalDeadlineUtc;
        if (!e.Require(
                "wall_clock_observed",
                f.NowUtc != default
                && f.NowUtc.Offset == TimeSpan.Zero))
        {
            return Failed(
                "return_only_continuation_clock_unproved");
        }
        // Applies only to a proposed deadline: it must be in UTC, after now, and no more than
        // MaximumWallSeconds away.
        if (f.ProposedWallDeadlineUtc.HasValue
            && !e.Require(
                "new_wall_window_finite",
                deadline.Offset == TimeSpan.Zero
                && deadline > f.NowUtc
                && deadline - f.NowUtc <= TimeSpan.FromSeconds(
                    MaximumWallSeconds)))
        {
            return Failed(
                "return_only_continuation_wall_window_invalid");
        }
        e.Number("remaining_wall_seconds",
            (deadline - f.NowUtc).TotalSeconds);
        // Wall time must exceed the flight converted at 60 ticks per second, plus 30 s, 1 s and
        // one tick. For example, 3600 flight ticks need more than 60 + 30 + 1 + 1/60 ≈ 91.02
        // seconds.
        if (!e.Require(
                "wall_return_and_stop_reserved",
                deadline.Offset == TimeSpan.Zero
                && (deadline - f.NowUtc).TotalSeconds
                    > flightTicks / 60d + 30d + 1d + 1d / 60d))
        {
            return Failed(
                "return_only_continuation_wall_window_unavailable");
        }

        // RequiresNewWallAuthority is true only when a new deadline was proposed. EchoFailure
        // later requires the preview's matching flag to equal whether the request carried a
        // deadline.
        return new VoyagerReturnOnlyContinuationDecision
        {
            SourceEligible = true,
            RemainingGameTicks = remaining,
            EffectiveDeadlineUtc = deadline,
            RequiresNewWallAuthority =
                f.ProposedWallDeadlineUtc.HasValue
        };
    }
}
