/*
 * Decides whether a remote-primary recovery may be prepared, and records why in a shared
 * `NativeResumeDecisionEvidence`. `ValidateRequest` checks only the request's shape.
 * `RequestFailure` wraps that check into a failure snapshot. `Blocker` re-runs the same
 * validation, then checks the collected `VoyagerRemoteResumeFacts` in a fixed order and finally
 * hands a computed progress debit to the finite-journey budget check. `HasMatchingEcho` later
 * confirms that a prepared plan repeats the request and stays unconfirmed. Each evidence-writing
 * path passes its check names to `NotReached` before it evaluates any of them with `Require`.
 */
namespace Norretro.Bridge.Core.Safety
{
    using System;
    using System.Linq;
    using Norretro.Contracts.Players;
    using Norretro.Contracts.Sessions;

    public static class VoyagerRemotePrimaryRecoveryPolicy
    {
        /// <summary>
        /// `HasMatchingEcho` compares this value with the plan's `RecoveryEvidenceVersion`, so a
        /// plan stamped with any other version fails the echo.
        /// </summary>
        public const int EvidenceVersion = 2;

        /// <summary>
        /// Returns null when any input is negative or `currentSpent` is below `originalSpent`.
        /// Otherwise it adds to `originalSpent` any progress past the source tick, and never
        /// returns less than `currentSpent`. Example: current 500, original 400, source 1000, known
        /// 1300 gives 700; with known 900 the revised value is 400, so 500 is returned.
        /// </summary>
        public static long? ConservedSpent(long currentSpent, long originalSpent, long sourceTick, long knownProgress)
        {
            if (originalSpent < 0 || currentSpent < originalSpent || sourceTick < 0 || knownProgress < 0) return null;
            // The sum is done in decimal so that two large longs cannot overflow before the range
            // test on the next line.
            decimal revised = (decimal)originalSpent + Math.Max(0, (decimal)knownProgress - (decimal)sourceTick);
            return revised > long.MaxValue ? null : Math.Max(currentSpent, (long)revised);
        }

        /// <summary>
        /// Returns null when the request is valid, otherwise the message of the first failing
        /// group, with no evidence recorded.
        /// </summary>
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r) => ValidateRequest(r, null);

        /// <summary>
        /// Records the requested values and marks every later stage as not reached. It returns null
        /// for a valid request, or a snapshot carrying `INVALID_REQUEST`.
        /// </summary>
        public static NativeResumeFailureSnapshot RequestFailure(PrepareOwnedWorldResumeRequest r, DateTimeOffset now)
        {
            const string operation = "remote_primary_request";
            var e = new NativeResumeDecisionEvidence(operation, null, now, true);
            e.Number("requested_charge_ticks", r.MaximumChargeGameTicks);
            e.Number("requested_charge_wall_s", r.MaximumChargeWallSeconds);
            e.Number("requested_additional_voyager_ticks", r.AdditionalVoyagerGameTicks);
            e.Number("requested_known_floor", r.MinimumRecoveryGameTick);
            e.Number("requested_primary_tick", r.ExpectedRecoveryGameTick);
            e.Observe("prior_failure_claim", r.PriorActionKnownTerminalFailed);
            e.Observe("prior_completion_claim", r.PriorActionKnownTerminalCompleted);
            e.NotReached(new[] { "primary_file_evidence", "native_load", "native_initialization",
                "native_contact", "healthy_takeover" });
            // Validation must run before `Failure`, because it writes each check's outcome into
            // `e`.
            return ValidateRequest(r, e) == null ? null : e.Failure("INVALID_REQUEST");
        }

        /// <summary>
        /// `e` may be null. Then the checks are only evaluated and nothing is recorded. Groups run
        /// in order, and the first failing group returns its message.
        /// </summary>
        private static string ValidateRequest(PrepareOwnedWorldResumeRequest r, NativeResumeDecisionEvidence e)
        {
            // With evidence, it lists all names as not reached, then requires them in order and
            // stops at the first false. With `e` null, `e?.Require` yields null and `??
            // check.Value` uses the raw value. All tuple values are computed before the call, so
            // stopping early only skips recording.
            bool Checks(params (string Name, bool Value)[] checks)
            {
                e?.NotReached(checks.Select(c => c.Name).ToArray());
                foreach (var check in checks)
                    if (!(e?.Require(check.Name, check.Value) ?? check.Value)) return false;
                return true;
            }
            // The mode and scope strings must match exactly. Additional ticks must lie in
            // 0..5,184,000, charge ticks in 1..18,000, and wall seconds must be finite and in (0,
            // 300]. The request must not yet be user-confirmed, and every prior-action field must
            // be empty.
            if (!Checks(
                ("request_primary_mode",
                 r.RecoveryMode == "authorize_remote_primary_recovery"),
                ("request_additional_tick_minimum", r.AdditionalVoyagerGameTicks >= 0),
                ("request_additional_tick_maximum", r.AdditionalVoyagerGameTicks <= 5_184_000),
                ("request_prepare_unconfirmed", !r.UserConfirmedInConversation),
                ("request_new_deadline_observed", r.RecoveryDeadlineUtc.HasValue),
                ("request_original_task_scope", r.RecoveryScope == "continue_original_finite_task"),
                ("request_charge_tick_minimum", r.MaximumChargeGameTicks >= 1),
                ("request_charge_tick_maximum", r.MaximumChargeGameTicks <= 18_000),
                ("request_charge_wall_finite", !double.IsNaN(r.MaximumChargeWallSeconds) && !double.IsInfinity(r.MaximumChargeWallSeconds)),
                ("request_charge_wall_minimum", r.MaximumChargeWallSeconds > 0),
                ("request_charge_wall_maximum", r.MaximumChargeWallSeconds <= 300d),
                ("request_no_prior_token", string.IsNullOrEmpty(r.PriorConsumedResumeToken)),
                ("request_no_prior_source", string.IsNullOrEmpty(r.PriorSourceFingerprint)),
                ("request_no_prior_legacy_source", string.IsNullOrEmpty(r.PriorLegacySourceFingerprint)),
                ("request_no_prior_intermediate_source", string.IsNullOrEmpty(r.PriorIntermediateSourceFingerprint)),
                ("request_no_prior_failure_claim", !r.PriorActionKnownTerminalFailed.HasValue),
                ("request_no_prior_completion_claim", !r.PriorActionKnownTerminalCompleted.HasValue),
                ("request_no_other_context", string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint)),
                ("request_no_legacy_capture", string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson)),
                ("request_no_legacy_hash", string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash))))
            {
                return "Remote-primary recovery requires a new explicit finite window and charge caps, " +
                    "followed by separate commit confirmation. It accepts no prior-action outcome claim or replay witness.";
            }
            // Loss acceptance needs both ticks present and nonnegative, with the candidate
            // strictly below the floor. Example: floor 1200 and candidate 1000 means 200 ticks are
            // discarded; equal values fail.
            if (r.AcceptUnstoredProgressLoss)
            {
                if (!Checks(
                    ("request_known_floor_observed", r.MinimumRecoveryGameTick.HasValue),
                    ("request_known_floor_nonnegative",
                     r.MinimumRecoveryGameTick.GetValueOrDefault() >= 0 && r.MinimumRecoveryGameTick.HasValue),
                    ("request_exact_primary_observed", r.ExpectedRecoveryGameTick.HasValue),
                    ("request_exact_primary_nonnegative",
                     r.ExpectedRecoveryGameTick.GetValueOrDefault() >= 0 && r.ExpectedRecoveryGameTick.HasValue),
                    ("request_exact_positive_loss",
                     (r.ExpectedRecoveryGameTick.GetValueOrDefault()
                        < r.MinimumRecoveryGameTick.GetValueOrDefault())
                        && r.ExpectedRecoveryGameTick.HasValue && r.MinimumRecoveryGameTick.HasValue)))
                {
                    return "Exact known progress floor and exact approved primary tick are required for progress loss.";
                }
            }
            else if (r.MinimumRecoveryGameTick.HasValue || r.ExpectedRecoveryGameTick.HasValue)
            {
                if (!Checks(
                    ("request_exact_no_loss_boundary",
                     r.MinimumRecoveryGameTick.HasValue
                        && r.MinimumRecoveryGameTick.GetValueOrDefault() >= 0
                        && r.MinimumRecoveryGameTick.GetValueOrDefault()
                           == r.ExpectedRecoveryGameTick.GetValueOrDefault()
                        && r.MinimumRecoveryGameTick.HasValue == r.ExpectedRecoveryGameTick.HasValue)))
                {
                    return "A no-loss current-boundary disclosure requires equal nonnegative exact minimum and candidate ticks.";
                }
            }
            else if (!Checks(
                ("request_no_unapproved_floor_override",
                 !r.MinimumRecoveryGameTick.HasValue),
                ("request_no_unapproved_primary_override",
                 !r.ExpectedRecoveryGameTick.HasValue)))
            {
                return "Tick overrides require explicit exact progress-loss acceptance.";
            }
            return null;
        }

        /// <summary>
        /// Returns a blocker code for the first failed stage. When every stage passes, it returns
        /// the result of `FiniteJourneyBudgetBlocker`. All observed numbers are recorded first, so
        /// they appear in the evidence whichever stage stops.
        /// </summary>
        public static string Blocker(
            PrepareOwnedWorldResumeRequest r,
            VoyagerRemoteResumeFacts f,
            long knownProgress,
            NativeResumeDecisionEvidence e,
            long? observedBudgetFloor = null)
        {
            e.Number("primary_tick", f.PrimaryGameTick);
            e.Number("source_tick", f.SourceGameTick);
            e.Number("known_progress_tick", knownProgress);
            e.Number("credential_minimum_tick", f.TicketMinimumGameTick);
            e.Number("conserved_observed_progress_floor", observedBudgetFloor);
            e.Number("accounted_tick", f.LastAccountedGameTick);
            e.Number("landing_tick", f.LastLandedGameTick);
            e.Number("spent_ticks", f.SpentGameTicks);
            e.Number("maximum_ticks", f.MaximumGameTicks);
            e.Number("return_reserve_ticks", f.ReturnReserveGameTicks);
            // This value is negative once the original deadline has passed.
            e.Number("original_wall_remaining_s", (f.OriginalDeadlineUtc - f.NowUtc).TotalSeconds);
            e.Number("proposed_wall_remaining_s", f.RecoveryProposal == null ? null
                : (double?)(f.RecoveryProposal.DeadlineUtc - f.NowUtc).TotalSeconds);
            const string unreached =
                "primary_request_valid primary_source_kind primary_identity_version primary_peaceful "
                + "primary_complete_files primary_current_journey_checkpoint primary_original_journal "
                + "primary_remote_landed primary_successful_outbound primary_source_is_current_primary "
                + "primary_known_floor_covers_credential primary_exact_loss_authority primary_landing_observed "
                + "primary_accounting_nonnegative primary_source_covers_accounted primary_source_covers_landing "
                + "primary_new_window_observed primary_additional_ticks_match";
            // `Split()` with no arguments splits on whitespace, giving one name per check.
            e.NotReached(unreached.Split());

            // Passing `e` also records the request-level checks alongside the fact checks.
            if (!e.Require("primary_request_valid", ValidateRequest(r, e) == null))
                return "remote_primary_request_invalid";
            // The source must be a save newer than the primary, under default last exit. With loss
            // accepted, the request's ticks must equal the source and known progress, and the
            // source must not exceed the ticket minimum. Without loss, source, known progress and
            // ticket minimum must all be equal. Example: primary 900 and source, known and ticket
            // all 1000 gives true.
            bool exactPrimary = (f.DefaultLastExit
                    && (r.AcceptUnstoredProgressLoss
                        ? r.ExpectedRecoveryGameTick == f.SourceGameTick
                          && r.MinimumRecoveryGameTick == knownProgress
                        : f.SourceGameTick == knownProgress)
                    && (r.AcceptUnstoredProgressLoss
                        ? f.SourceGameTick <= f.TicketMinimumGameTick
                        : f.SourceGameTick == f.TicketMinimumGameTick)
                    && f.SourceGameTick > f.PrimaryGameTick);
            // When `DefaultLastExit` is false this check passes regardless; the source must then
            // equal the primary at the later check.
            if (!e.Require("primary_source_kind", !f.DefaultLastExit || exactPrimary))
                return "remote_primary_exact_primary_required";
            if (!e.Require("primary_identity_version", f.ExactOwnedIdentityAndVersion)
                    || !e.Require("primary_peaceful", f.Peaceful))
                return "remote_resume_native_identity_unproved";
            if (!e.Require("primary_complete_files", f.FullSourceAndPrimaryEvidence))
                return "remote_resume_full_file_evidence_unproved";
            if (!e.Require("primary_current_journey_checkpoint", f.ExactDurableJourneyAndCheckpoint)
                    || !e.Require("primary_original_journal", f.OriginalJournalCheckpointPresent))
                return "remote_primary_original_provenance_unproved";
            // The evidence name records which proof satisfied the check: completed saved landing
            // admission, or a successful outbound flight without reload.
            if (!e.Require("primary_remote_landed", f.RemoteLandedOutbound)
                    || !e.Require(
                        f.CompletedSavedLandingAdmissionProved
                            ? "primary_completed_saved_landing_admission"
                            : "primary_successful_outbound",
                        f.CompletedSavedLandingAdmissionProved
                            || f.CheckpointFlightSucceededWithoutReload))
                return "remote_resume_successful_outbound_required";
            // Rejects any source that is neither the primary nor an exact newer primary. Known
            // progress must reach the ticket minimum. Any progress loss must match the request's
            // exact ticks.
            if (!e.Require("primary_source_is_current_primary",
                    f.SourceGameTick >= 0 && (f.SourceGameTick == f.PrimaryGameTick || exactPrimary))
                    || !e.Require("primary_known_floor_covers_credential",
                        f.TicketMinimumGameTick >= 0 && knownProgress >= f.TicketMinimumGameTick)
                    || !e.Require("primary_exact_loss_authority",
                        r.AcceptUnstoredProgressLoss
                            ? r.MinimumRecoveryGameTick == knownProgress
                              && r.ExpectedRecoveryGameTick == f.SourceGameTick
                            : f.SourceGameTick >= knownProgress))
                return "remote_primary_progress_loss_not_authorized";
            // The source must not sit behind the last accounted or last landed tick, which would
            // roll back recorded progress.
            if (!e.Require("primary_landing_observed", f.LastLandedGameTick.HasValue)
                    || !e.Require("primary_accounting_nonnegative",
                        f.LastAccountedGameTick >= 0 && f.LastLandedGameTick.GetValueOrDefault() >= 0)
                    || !e.Require("primary_source_covers_accounted",
                        f.SourceGameTick >= f.LastAccountedGameTick)
                    || !e.Require("primary_source_covers_landing",
                        f.SourceGameTick >= f.LastLandedGameTick.GetValueOrDefault()))
                return "remote_resume_newer_progress_rollback_forbidden";
            if (!e.Require("primary_new_window_observed", f.RecoveryProposal != null))
                return "remote_primary_new_authority_required";
            if (!e.Require("primary_additional_ticks_match",
                    f.RecoveryProposal.AdditionalVoyagerGameTicks == r.AdditionalVoyagerGameTicks))
                return "remote_primary_additional_tick_authority_mismatch";

            // The debit is the progress beyond the source, using the larger of known progress and
            // the observed floor (known if the floor is null). Example: source 1000, known 1200,
            // floor 1300 gives 300. A source at or above both gives 0.
            return VoyagerRemoteResumePolicy.FiniteJourneyBudgetBlocker(f,
                e,
                Math.Max(0, Math.Max(knownProgress,
                    observedBudgetFloor.GetValueOrDefault(knownProgress))
                        - f.SourceGameTick));
        }

        /// <summary>
        /// True only when the request is still valid and the plan echoes its mode, version, caps,
        /// deadline and scope, with every prior-provenance flag off. It also requires a plan that
        /// still awaits confirmation and cannot commit now.
        /// </summary>
        public static bool HasMatchingEcho(PrepareOwnedWorldResumeRequest r, PreparedOwnedWorldResumePlan p)
        {
            return ValidateRequest(r) == null && p.Prepared
                && p.RecoveryMode == "authorize_remote_primary_recovery"
                && p.RecoveryEvidenceVersion == EvidenceVersion
                && p.RemotePrimaryRecoveryAuthorizationUsed
                && p.CompletedSavedLandingAdmissionUsed == !string.IsNullOrEmpty(p.OriginalFailedFlightActionId)
                && (!p.CompletedSavedLandingAdmissionUsed
                    || (Guid.TryParse(p.OriginalFailedFlightActionId, out _)
                        && !p.SuccessfulFlightWitnessRetiredAtGameTick.HasValue))
                && !p.OpensSavedWorldOnly && !p.PreviousAutomationRemainsStopped
                && !p.CompletedRemoteLastExitContinuationUsed
                && !p.FailedRemoteLastExitReauthorizationUsed
                && !p.PriorActionTerminalCompletionAttested
                && !p.PriorActionTerminalFailureAttested
                && !p.PriorFailedResumeProvenanceUsed
                && !p.PriorFailedResumeV2ProvenanceUsed
                && !p.PriorFailedResumeV3ProvenanceUsed
                && !p.LegacyLocalMoveUnknownProvenanceUsed
                && !p.InheritedWindowConfirmedAtUtc.HasValue
                && p.EffectiveRecoveryDeadlineUtc == r.RecoveryDeadlineUtc
                && p.RecoveryScope == r.RecoveryScope
                && p.OriginalJourneyDeadlineUtc != null
                && !string.IsNullOrEmpty(p.SourceGameVersion)
                && p.SourceGameVersion == p.TargetGameVersion
                && p.MaximumChargeGameTicks == r.MaximumChargeGameTicks
                && p.MaximumChargeWallSeconds == r.MaximumChargeWallSeconds
                && p.AdditionalVoyagerGameTicks == r.AdditionalVoyagerGameTicks
                && (r.AdditionalVoyagerGameTicks == 0
                    || (p.OriginalJourneyMaximumGameTicks.HasValue
                        && p.OriginalJourneyMaximumGameTicks.Value is >= 7_200L and <= 108_000L
                        && p.EffectiveJourneyMaximumGameTicks
                            == p.OriginalJourneyMaximumGameTicks.Value
                                + r.AdditionalVoyagerGameTicks))
                && p.NativeChargeFeasibilityRequiresFreshCapture && !p.NewChargingProhibited
                && p.DiscardedUnstoredProgressGameTicks.HasValue
                && p.DiscardedUnstoredProgressGameTicks.Value >= 0
                && p.ConservedObservedProgressDebitGameTicks.HasValue
                && p.ConservedObservedProgressDebitGameTicks.Value
                   >= p.DiscardedUnstoredProgressGameTicks.Value
                && (r.AcceptUnstoredProgressLoss
                        ? p.CandidateGameTick == r.ExpectedRecoveryGameTick
                            && p.DiscardedUnstoredProgressGameTicks
                               == r.MinimumRecoveryGameTick
                                    - r.ExpectedRecoveryGameTick
                        : p.DiscardedUnstoredProgressGameTicks.GetValueOrDefault() == 0
                            && (!r.ExpectedRecoveryGameTick.HasValue
                                || (p.CandidateGameTick == r.ExpectedRecoveryGameTick
                                    && p.MinimumGameTick == r.MinimumRecoveryGameTick)))
                    && p.CandidateGameTick == p.MinimumGameTick
                    && p.ExactEmbeddedIdentityVerified
                    && p.UserConfirmationRequired
                    && !p.CommitAllowedNow
                    && !p.NativeOriginalOutcomeProved
                    && OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(p.ConfirmationDigest);
        }
    }
}
