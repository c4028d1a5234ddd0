/*
 * Decides whether a saved world may be resumed only to finish returning from an earlier task,
 * using three gates. Each gate returns null or an eligible decision on success, and a diagnostic
 * failure snapshot on the first broken rule. RequestFailure checks the incoming prepare request by
 * itself. EchoFailure checks that a prepared plan repeats that request exactly and grants no extra
 * authority, and Evaluate checks the saved source facts, the tick budget and the wall-clock
 * window. Each gate builds a NativeResumeDecisionEvidence record, logs its numeric inputs,
 * registers its check names as not reached, then runs the checks in a fixed order, while
 * ValidateRequest reduces the request gate to one message.
 */
using System;
using System.Linq;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
    public static class VoyagerReturnOnlyContinuationPolicy
    {
        /// <summary>
        /// Both the request and the returned plan must carry exactly this literal, compared with
        /// ordinal string equality.
        /// </summary>
        public const string Scope = "recover_and_return_only";
        /// <summary>
        /// Evaluate rejects a newly proposed deadline lying more than 3600 seconds after NowUtc;
        /// the original deadline is never held to this bound.
        /// </summary>
        public const int MaximumWallSeconds = 3600;

        /// <summary>
        /// Compares a prepared plan p with the request r it answers, returning null when every
        /// check passes and otherwise a snapshot coded BRIDGE_NOT_READY. r must be non-null because
        /// its members are read directly, while a null p is tolerated: checks that depend on the
        /// plan then pass null instead of false.
        /// </summary>
        public static Contracts.Players.NativeResumeFailureSnapshot EchoFailure(
            PrepareOwnedWorldResumeRequest r,
            PreparedOwnedWorldResumePlan p,
            DateTimeOffset now)
        {
            const string Phase = "return_only_continuation_echo";
            // The evidence gets now as its timestamp, unlike RequestFailure, which records no
            // time.
            var evidence = new NativeResumeDecisionEvidence(
                Phase,
                null,
                now,
                diagnosticOnly: true);
            // preview is null both when p is null and when the plan carries no return-only
            // section, and the preview checks below report null in either case.
            var preview = p?.ReturnOnlyContinuation;
            // These requested and echoed values are logged before any check runs, whatever the
            // outcome.
            evidence.Number("requested_source_tick", r.ExpectedRecoveryGameTick);
            evidence.Number("returned_source_tick", preview?.SourceGameTick);
            evidence.Number(
                "original_task_maximum_ticks",
                preview?.OriginalMaximumGameTicks);
            evidence.Number("remaining_task_ticks", preview?.RemainingGameTicks);
            // Nullable arithmetic makes this null when p or its effective deadline is missing, so
            // the value is absent rather than zero; a deadline 95 seconds after now logs 95.
            evidence.Number(
                "remaining_wall_seconds",
                (p?.EffectiveRecoveryDeadlineUtc - now)?.TotalSeconds);
            evidence.Number(
                "requested_charge_ticks",
                r.MaximumChargeGameTicks);
            evidence.Number(
                "returned_charge_ticks",
                p?.MaximumChargeGameTicks);
            evidence.Number(
                "returned_charge_seconds",
                p?.MaximumChargeWallSeconds);

            // The array is built eagerly, so every expression is evaluated before the first
            // Require call, and the loop then stops at the first failure in this order. The first
            // entry revalidates the request itself. exact_source_tick needs both the candidate and
            // minimum tick to equal the expected tick. exact_wall_authority_disclosure holds only
            // when the preview asks for new wall authority exactly when the request supplied a
            // deadline. The final entry demands that every other recovery path, attestation and
            // inherited window is absent.
            var checks = new[]
            {
                ("exact_return_continuation_request", RequestFailure(r) == null),
                ("returned_plan_observed", p != null),
                ("prepared", p?.Prepared),
                (
                    "exact_mode",
                    p != null ? p.RecoveryMode == r.RecoveryMode : (bool?)null),
                (
                    "typed_evidence_version",
                    p != null ? p.RecoveryEvidenceVersion == 1 : (bool?)null),
                (
                    "single_use_plan_observed",
                    p != null
                        ? !string.IsNullOrWhiteSpace(p.PlanToken)
                        : (bool?)null),
                (
                    "exact_source_tick",
                    p == null || !p.CandidateGameTick.HasValue
                        ? (bool?)null
                        : p.CandidateGameTick == r.ExpectedRecoveryGameTick
                            && p.MinimumGameTick == r.ExpectedRecoveryGameTick),
                (
                    "original_journey_window_observed",
                    p != null
                        ? p.OriginalJourneyDeadlineUtc.HasValue
                        : (bool?)null),
                (
                    "exact_return_only_scope",
                    p != null ? p.RecoveryScope == Scope : (bool?)null),
                (
                    "no_charging_grant",
                    p != null
                        ? p.NewChargingProhibited
                            && p.MaximumChargeGameTicks == 0
                            && p.MaximumChargeWallSeconds == 0
                            && !p.NativeChargeFeasibilityRequiresFreshCapture
                        : (bool?)null),
                (
                    "exact_native_version",
                    p != null
                        ? !string.IsNullOrEmpty(p.SourceGameVersion)
                            && p.SourceGameVersion == p.TargetGameVersion
                        : (bool?)null),
                ("exact_embedded_identity", p?.ExactEmbeddedIdentityVerified),
                (
                    "digest_confirmation_required",
                    p != null
                        ? p.UserConfirmationRequired
                            && !p.CommitAllowedNow
                            && OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(
                                p.ConfirmationDigest)
                        : (bool?)null),
                (
                    "typed_return_preview_observed",
                    p != null ? preview != null : (bool?)null),
                (
                    "original_task_observed",
                    preview != null
                        ? !string.IsNullOrWhiteSpace(preview.OriginalTaskId)
                        : (bool?)null),
                (
                    "exact_preview_source_tick",
                    preview != null
                        ? preview.SourceGameTick == r.ExpectedRecoveryGameTick
                        : (bool?)null),
                (
                    "original_tick_cap",
                    preview != null
                        ? preview.OriginalMaximumGameTicks >= 5401
                            && preview.OriginalMaximumGameTicks <= 54000
                        : (bool?)null),
                (
                    "remaining_original_ticks",
                    preview != null
                        ? preview.RemainingGameTicks > 0
                            && preview.RemainingGameTicks
                                <= preview.OriginalMaximumGameTicks
                            && !preview.NewTicksGranted
                        : (bool?)null),
                (
                    "original_task_window_observed",
                    preview != null
                        ? preview.OriginalDeadlineUtc != default
                            && preview.OriginalDeadlineUtc.Offset == TimeSpan.Zero
                        : (bool?)null),
                (
                    "effective_window_observed",
                    p != null
                        ? p.EffectiveRecoveryDeadlineUtc.HasValue
                        : (bool?)null),
                (
                    "exact_effective_window",
                    preview != null && p != null
                        ? preview.EffectiveDeadlineUtc
                                == p.EffectiveRecoveryDeadlineUtc
                            && (!r.RecoveryDeadlineUtc.HasValue
                                || preview.EffectiveDeadlineUtc
                                    == r.RecoveryDeadlineUtc)
                        : (bool?)null),
                (
                    "exact_wall_authority_disclosure",
                    preview != null
                        ? preview.NewWallAuthorityRequired
                            == r.RecoveryDeadlineUtc.HasValue
                        : (bool?)null),
                (
                    "no_other_recovery_authority",
                    p != null
                        ? !p.OpensSavedWorldOnly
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
                            && !p.InheritedWindowConfirmedAtUtc.HasValue
                        : (bool?)null)
            };
            // Every check name, plus the later stages from owner confirmation through home save
            // that this gate never performs, is registered as not reached before any check runs.
            evidence.NotReached(checks.Select(c => c.Item1).Concat(new[]
            {
                "owner_commit_confirmation",
                "native_load",
                "native_idle",
                "home_return",
                "home_save"
            }).ToArray());
            foreach (var check in checks)
            {
                // Require receives the check value as is, including null, and any false return
                // ends the gate at once.
                if (!evidence.Require(check.Item1, check.Item2)) {
                    return evidence.Failure("BRIDGE_NOT_READY");
                }
            }
            // Null here means the plan echoes the request exactly.
            return null;
        }

        /// <summary>
        /// Collapses RequestFailure into one fixed message, or null when the request is acceptable;
        /// which check failed is only visible in RequestFailure's snapshot.
        /// </summary>
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r)
        {
            return RequestFailure(r) == null
                ? null
                : "Return-only continuation requires the current credential, exact saved " +
                "tick and return-only scope; confirmation belongs to commit. Tick grants, " +
                "charging, rollback and prior-action outcome claims are unavailable.";
        }

        /// <summary>
        /// Checks the request alone, with no plan and no clock, returning null when valid or a
        /// snapshot coded return_only_continuation_request_invalid.
        /// </summary>
        public static Contracts.Players.NativeResumeFailureSnapshot RequestFailure(
            PrepareOwnedWorldResumeRequest r)
        {
            const string Phase = "return_only_continuation_request";
            var evidence = new NativeResumeDecisionEvidence(
                Phase,
                null,
                null,
                diagnosticOnly: true);
            evidence.Number("expected_source_tick", r.ExpectedRecoveryGameTick);
            evidence.Number("requested_charge_ticks", r.MaximumChargeGameTicks);
            evidence.Number("requested_charge_seconds", r.MaximumChargeWallSeconds);
            // The mode must be exactly resume_return_only_task. Confirmation must not be claimed
            // at prepare time, because it belongs to commit. The token must be non-blank and at
            // most 256 characters, and the scope must be return-only. The expected tick must be
            // present and not negative. Rollback, charging, prior-outcome claims, predecessor
            // tokens or fingerprints, and legacy evidence must all be absent, meaning nullable
            // fields hold no value and strings are null or empty.
            var checks = new[]
            {
                (
                    "explicit_return_continuation_mode",
                    r.RecoveryMode == "resume_return_only_task"),
                ("prepare_unconfirmed", !r.UserConfirmedInConversation),
                (
                    "credential_supplied",
                    !string.IsNullOrWhiteSpace(r.ResumeToken)
                        && r.ResumeToken.Length <= 256),
                ("return_only_scope", r.RecoveryScope == Scope),
                (
                    "exact_expected_tick_supplied",
                    r.ExpectedRecoveryGameTick.HasValue
                        && r.ExpectedRecoveryGameTick >= 0),
                (
                    "no_rollback_request",
                    !r.AcceptUnstoredProgressLoss
                        && !r.MinimumRecoveryGameTick.HasValue),
                (
                    "no_charging_grant",
                    r.MaximumChargeGameTicks == 0
                        && r.MaximumChargeWallSeconds == 0),
                (
                    "no_prior_outcome_claim",
                    !r.PriorActionKnownTerminalFailed.HasValue
                        && !r.PriorActionKnownTerminalCompleted.HasValue),
                (
                    "no_predecessor_replay",
                    string.IsNullOrEmpty(r.PriorConsumedResumeToken)
                        && string.IsNullOrEmpty(r.PriorSourceFingerprint)
                        && string.IsNullOrEmpty(r.PriorLegacySourceFingerprint)
                        && string.IsNullOrEmpty(r.PriorIntermediateSourceFingerprint)),
                (
                    "no_legacy_context",
                    string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint)
                        && string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson)
                        && string.IsNullOrEmpty(
                            r.ExpectedLegacyLocalMoveUnknownEvidenceHash))
            };
            // The stages after this gate are listed as not reached as well.
            evidence.NotReached(checks.Select(c => c.Item1).Concat(new[]
            {
                "protected_files",
                "native_load",
                "strict_idle",
                "home_return"
            }).ToArray());
            foreach (var check in checks)
            {
                // The first failed check ends validation; later checks are not evaluated through
                // Require.
                if (!evidence.Require(check.Item1, check.Item2)) {
                    return evidence.Failure("return_only_continuation_request_invalid");
                }
            }
            return null;
        }

        /// <summary>
        /// Judges the saved source world from collected facts. The decision is eligible only when
        /// provenance, the saved tick boundary, the remaining task ticks and the wall-clock window
        /// all hold, checked in that order.
        /// </summary>
        public static VoyagerReturnOnlyContinuationDecision Evaluate(
            VoyagerReturnOnlyContinuationFacts f)
        {
            const string Phase = "return_only_continuation_source";
            var evidence = new NativeResumeDecisionEvidence(
                Phase,
                null,
                f.NowUtc,
                diagnosticOnly: true);
            evidence.Number("source_tick", f.SourceGameTick);
            evidence.Number("primary_tick", f.PrimaryGameTick);
            evidence.Number(
                "credential_minimum_tick",
                f.CredentialMinimumGameTick);
            evidence.Number(
                "preserved_boundary_tick",
                f.PreservedBoundaryGameTick);
            evidence.Number(
                "original_task_start_tick",
                f.TaskStartedAtGameTick);
            evidence.Number(
                "original_task_maximum_ticks",
                f.OriginalMaximumGameTicks);
            // The result is nullable; a null value does not stop evaluation here but fails the
            // remaining_return_ticks check later.
            var remaining = VoyagerReturnOnlyRecoveryPolicy.RemainingTicks(
                f.TaskStartedAtGameTick,
                f.OriginalMaximumGameTicks,
                f.SourceGameTick);
            // This local helper captures evidence and remaining, so every early exit reports the
            // remaining ticks together with the first failure.
            VoyagerReturnOnlyContinuationDecision Failed(string code)
            {
                return new VoyagerReturnOnlyContinuationDecision
                {
                    RemainingGameTicks = remaining,
                    FirstFailure = evidence.Failure(code)
                };
            }
            evidence.Number("remaining_task_ticks", remaining);
            evidence.NotReached(
                "owned_native",
                "task_session",
                "original_checkpoint_witness",
                "original_journal",
                "no_pending_recovery",
                "remote_return_phase",
                "complete_files",
                "source_tick_observed",
                "primary_tick_observed",
                "credential_minimum_observed",
                "source_equals_credential_minimum",
                "primary_not_newer",
                "original_task_cap",
                "remaining_return_ticks",
                "wall_clock_observed",
                "new_wall_window_finite",
                "wall_return_and_stop_reserved",
                "owner_commit_confirmation",
                "native_load",
                "native_idle",
                "home_return",
                "home_save");
            // The provenance checks short-circuit left to right, so the first false one is the
            // recorded failure, and all seven must pass before any tick is compared.
            if (!evidence.Require("owned_native", f.ExactOwnedNative) ||
                !evidence.Require("no_pending_recovery", f.NoPendingRecovery) ||
                !evidence.Require(
                    "task_session",
                    f.ExactTaskCredentialSession) ||
                !evidence.Require(
                    "original_checkpoint_witness",
                    f.OriginalCheckpointWitness) ||
                !evidence.Require("original_journal", f.JournalBound) ||
                !evidence.Require(
                    "remote_return_phase",
                    f.RemoteReturnPhase) ||
                !evidence.Require(
                    "complete_files",
                    f.CompleteSourceFiles))
            {
                return Failed("return_only_continuation_provenance_unproved");
            }
            // The source must match this boundary, which is the preserved boundary tick when one
            // exists and otherwise the credential minimum. For example, preserved 12000 and
            // credential minimum 11800 give 12000.
            long? boundary = f.PreservedBoundaryGameTick ??
                f.CredentialMinimumGameTick;
            // Only when a preserved boundary exists must its receipt be proved and the boundary be
            // no older than the credential minimum. A null credential minimum makes the lifted
            // comparison false, so this check fails.
            if (f.PreservedBoundaryGameTick.HasValue &&
                !(evidence.Require(
                      "preservation_receipt_bound",
                      f.PreservedBoundaryProved) &&
                  evidence.Require(
                      "preservation_not_older_than_credential",
                      f.PreservedBoundaryGameTick >=
                          f.CredentialMinimumGameTick)))
            {
                return Failed("return_only_preserved_boundary_unproved");
            }
            // A missing tick is passed to Require as null rather than false. Lifted comparisons
            // are false when either side is null, so the source must equal the boundary exactly
            // and the primary must lie between 0 and the source. For example, source 12000,
            // boundary 12000 and primary 11950 pass, while primary 12010 fails.
            if (!(evidence.Require(
                      "source_tick_observed",
                      f.SourceGameTick.HasValue ? (bool?)true : null) &&
                  evidence.Require(
                      "primary_tick_observed",
                      f.PrimaryGameTick.HasValue ? (bool?)true : null) &&
                  evidence.Require(
                      "credential_minimum_observed",
                      f.CredentialMinimumGameTick.HasValue ? (bool?)true : null) &&
                  evidence.Require(
                      "source_equals_credential_minimum",
                      f.SourceGameTick >= 0 &&
                      f.SourceGameTick == boundary) &&
                  evidence.Require(
                      "primary_not_newer",
                      f.PrimaryGameTick >= 0 &&
                      f.PrimaryGameTick <= f.SourceGameTick)))
            {
                return Failed("return_only_continuation_exact_saved_boundary_required");
            }
            // flightTicks is computed before the checks and then decides the
            // remaining_return_ticks check.
            long flightTicks = VoyagerReturnOnlyRecoveryPolicy.FlightTicks(remaining, f.OriginalReturnLimitGameTicks);
            // The original cap must fall in 5401 to 54000 inclusive, remaining must be non-null,
            // and at least 3600 flight ticks are needed.
            if (!evidence.Require(
                    "original_task_cap",
                    f.OriginalMaximumGameTicks >= 5401 &&
                    f.OriginalMaximumGameTicks <= 54000) ||
                !evidence.Require(
                    "remaining_return_ticks",
                    remaining.HasValue && flightTicks >= 3600))
            {
                return Failed("return_only_continuation_ticks_exhausted");
            }
            // A proposed deadline replaces the original one; without one, the original deadline
            // applies and no new wall authority is requested.
            DateTimeOffset deadline = f.ProposedWallDeadlineUtc ?? f.OriginalDeadlineUtc;
            // NowUtc must be set and carry a zero offset; an unset default value fails here.
            if (!evidence.Require(
                    "wall_clock_observed",
                    f.NowUtc != default && f.NowUtc.Offset == TimeSpan.Zero))
            {
                return Failed("return_only_continuation_clock_unproved");
            }
            // Only a proposed deadline is held to a finite window: zero offset, later than now,
            // and at most MaximumWallSeconds away, so now plus 3601 seconds fails.
            if (f.ProposedWallDeadlineUtc.HasValue &&
                !evidence.Require(
                    "new_wall_window_finite",
                    deadline.Offset == TimeSpan.Zero &&
                    deadline > f.NowUtc &&
                    deadline - f.NowUtc <=
                        TimeSpan.FromSeconds(MaximumWallSeconds)))
            {
                return Failed("return_only_continuation_wall_window_invalid");
            }
            // Flight ticks become seconds at 60 per second, so 3600 ticks give 60 seconds.
            double returnSeconds = flightTicks / 60.0;
            double seconds = (deadline - f.NowUtc).TotalSeconds;
            evidence.Number("remaining_wall_seconds", seconds);
            // The remaining window must exceed the flight seconds plus 30, plus 1, plus one
            // sixtieth of a second. This check also applies the zero-offset rule to an original
            // deadline. For example, 3600 flight ticks need more than about 91.017 seconds, so a
            // 91-second window fails.
            if (!evidence.Require(
                    "wall_return_and_stop_reserved",
                    deadline.Offset == TimeSpan.Zero &&
                    seconds > returnSeconds + 30 + 1 + 1.0 / 60))
            {
                return Failed("return_only_continuation_wall_window_unavailable");
            }
            // RequiresNewWallAuthority is true exactly when a proposed deadline was used, the same
            // pairing EchoFailure expects between the preview's disclosure and the request's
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
}
