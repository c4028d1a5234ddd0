/*
 * Decides whether a completed remote voyage may continue from its fixed last exit under its
 * existing authorization. ValidateRequest screens the request shape. Blocker checks world facts,
 * provenance, the context fingerprint and the inherited recovery window in a fixed order, then
 * hands over to VoyagerRemoteResumePolicy.RemainingJourneyBlocker. StrictFundingBlocker checks
 * energy for the resume, and HasMatchingEcho confirms a prepared plan reflects this mode. The
 * blockers return null on success and a code otherwise; when a NativeResumeDecisionEvidence is
 * passed, Check and Require also record each named outcome.
 */
using System;
using System.Linq;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
    public static class VoyagerCompletedRemoteContinuationPolicy
    {
        /// <summary>
        /// HasMatchingEcho expects a prepared plan to report this value as its
        /// RecoveryEvidenceVersion.
        /// </summary>
        public const int EvidenceVersion = 1;
        public const string ContextDomain = "voyager-completed-remote-context-v1";

        /// <summary>
        /// Hashes the journey and checkpoint JSON, the native and primary fingerprints, both file
        /// ticks and the journal values through CanonicalStateHash.Combine, with ContextDomain as
        /// the first input.
        /// </summary>
        public static string ContextFingerprint(
            string journeyJson, string checkpointJson, string checkpointNativeFingerprint,
            string primaryFingerprint, long sourceTick, long primaryTick,
            string journalCheckpointJson, string validatedJournalHash)
        {
            return CanonicalStateHash.Combine(ContextDomain,
                journeyJson, checkpointJson, checkpointNativeFingerprint, primaryFingerprint,
                sourceTick, primaryTick, journalCheckpointJson, validatedJournalHash);
        }

        /// <summary>
        /// Returns null when the request has the exact completed-remote shape, otherwise a fixed
        /// message. The first gate needs the exact mode string, a canonical context fingerprint,
        /// and a non-blank consumed token of at most 256 characters. Completed must be exactly true
        /// and failed must be null, so an explicit false is rejected. Every prior, legacy and
        /// intermediate witness must be empty.
        /// </summary>
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r)
        {
            if (r.RecoveryMode != "continue_completed_remote_last_exit" ||
                !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(r.ExpectedRemoteRecoveryContextFingerprint) ||
                string.IsNullOrWhiteSpace(r.PriorConsumedResumeToken) ||
                r.PriorConsumedResumeToken.Length > 256 ||
                r.PriorActionKnownTerminalCompleted != true ||
                r.PriorActionKnownTerminalFailed != null ||
                !string.IsNullOrEmpty(r.PriorSourceFingerprint) ||
                !string.IsNullOrEmpty(r.PriorLegacySourceFingerprint) ||
                !string.IsNullOrEmpty(r.PriorIntermediateSourceFingerprint) ||
                !string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson) ||
                !string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash))
                return "Completed-remote continuation requires the exact current context, immediate consumed token and explicit known-terminal-completed caller attestation; failed, unknown and legacy witnesses are not interchangeable.";
            // The second gate rejects anything that would open a new window: a prepare-time
            // confirmation, tick bounds, a deadline, a scope or any non-zero charge cap.
            if (r.UserConfirmedInConversation || r.MinimumRecoveryGameTick.HasValue ||
                r.ExpectedRecoveryGameTick.HasValue || r.RecoveryDeadlineUtc.HasValue ||
                !string.IsNullOrEmpty(r.RecoveryScope) ||
                r.MaximumChargeGameTicks != 0L || r.MaximumChargeWallSeconds != 0)
                return "Completed-remote prepare derives the current Native tick and inherits the existing authorization only. It accepts no new deadline, charge caps, budget or prepare-time confirmation.";
            return null;
        }

        /// <summary>
        /// Returns the code of the first failing check group, or the remaining-journey result if
        /// all pass. All tuple values of one Check call are evaluated before Check runs, so a null
        /// guard must sit in an earlier call. That is why prior and the proposal are checked alone
        /// before the calls that dereference them.
        /// </summary>
        public static string Blocker(
            VoyagerRemoteResumeFacts f, string expectedContext, string actualContext,
            bool immediateConsumptionProved, bool completedAttested, long? successfulFlightTick,
            VoyagerRecoveryAuthorization prior,
            NativeResumeDecisionEvidence evidence = null)
        {
            // The numbers are recorded before any check, so evidence keeps them even when an early
            // check fails. Values that cannot be computed, such as elapsed ticks with no landing,
            // are recorded as null.
            evidence?.Number("source_file_tick", f.SourceGameTick);
            evidence?.Number("primary_file_tick", f.PrimaryGameTick);
            evidence?.Number("credential_minimum_tick", f.TicketMinimumGameTick);
            evidence?.Number("spent_ticks", f.SpentGameTicks);
            // Source minus landing: a source tick of 1000 and a landing at 940 give 60.
            evidence?.Number("elapsed_ticks", f.LastLandedGameTick.HasValue ? (double?)(f.SourceGameTick - f.LastLandedGameTick.Value) : null);
            evidence?.Number("maximum_ticks", f.MaximumGameTicks);
            evidence?.Number("return_reserve_ticks", f.ReturnReserveGameTicks);
            evidence?.Number("original_window_wall_cap_s", prior?.Proposal.MaximumChargeWallSeconds);
            evidence?.Number("original_window_wall_used_s", prior == null ? null : (double?)(f.NowUtc - prior.WindowOriginUtc()).TotalSeconds);
            evidence?.Number("original_deadline_wall_remaining_s", prior == null ? null : (double?)(prior.Proposal.DeadlineUtc - f.NowUtc).TotalSeconds);
            if (!Check(evidence, ("completed_fixed_last_exit", f.DefaultLastExit))) return "completed_remote_fixed_last_exit_required";
            if (!Check(evidence, ("completed_native_identity_version", f.ExactOwnedIdentityAndVersion), ("completed_peaceful", f.Peaceful))) return "remote_resume_native_identity_unproved";
            if (!Check(evidence, ("completed_full_source_primary", f.FullSourceAndPrimaryEvidence))) return "remote_resume_full_file_evidence_unproved";
            if (!Check(evidence, ("completed_remote_landed", f.RemoteLandedOutbound), ("completed_successful_outbound", f.CheckpointFlightSucceededWithoutReload))) return "remote_resume_successful_outbound_required";
            // Equal ticks pass; a source older than the primary file or the credential minimum is
            // refused.
            if (!Check(evidence, ("completed_source_covers_primary", f.SourceGameTick >= f.PrimaryGameTick), ("completed_source_covers_credential", f.SourceGameTick >= f.TicketMinimumGameTick))) return "remote_resume_newer_progress_rollback_forbidden";
            if (!Check(evidence, ("completed_current_journey_checkpoint", f.ExactDurableJourneyAndCheckpoint), ("completed_original_journal", f.OriginalJournalCheckpointPresent), ("completed_immediate_consumption", immediateConsumptionProved), ("completed_caller_attestation", completedAttested))) return "completed_remote_current_provenance_unproved";
            if (!Check(evidence, ("completed_context_canonical", OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(expectedContext)), ("completed_context_matches", expectedContext == actualContext))) return "completed_remote_context_mismatch";
            // The landing accounting must line up exactly. A landing must be seen, and the source
            // must equal the credential minimum and lie strictly after the landing. The accounted
            // tick and the success tick must both equal the landing tick. Source 1000, minimum
            // 1000, landing 940, accounted 940 and success 940 pass; a success tick of 939 fails.
            // Pairing GetValueOrDefault with HasValue keeps a missing landing from throwing.
            if (!Check(evidence, ("completed_landing_observed", f.LastLandedGameTick.HasValue),
                ("completed_source_equals_current_minimum", f.SourceGameTick == f.TicketMinimumGameTick),
                ("completed_source_after_landing", f.SourceGameTick > f.LastLandedGameTick.GetValueOrDefault() && f.LastLandedGameTick.HasValue),
                ("completed_accounted_landing", f.LastAccountedGameTick == f.LastLandedGameTick.GetValueOrDefault() && f.LastLandedGameTick.HasValue),
                ("completed_original_success_tick", successfulFlightTick.GetValueOrDefault() == (f.LastLandedGameTick ?? 0) && successfulFlightTick.HasValue == f.LastLandedGameTick.HasValue)))
                return "completed_remote_original_accounting_unproved";
            if (!Check(evidence, ("completed_prior_authorization_observed", prior != null), ("completed_proposal_observed", f.RecoveryProposal != null)))
                return "completed_remote_inherited_window_unproved";
            // The proposal must be unchanged from the prior authorization, and the window origin
            // must be set. The origin must come no later than confirmation, and confirmation no
            // later than now.
            if (!Check(evidence, ("completed_identical_proposal", SameProposal(prior.Proposal, f.RecoveryProposal)),
                    ("completed_original_origin_observed", prior.WindowOriginUtc() != default(DateTimeOffset)),
                    ("completed_origin_not_after_confirmation", prior.WindowOriginUtc() <= prior.ConfirmedAtUtc),
                    ("completed_confirmation_not_future", prior.ConfirmedAtUtc <= f.NowUtc)))
                return "completed_remote_inherited_window_unproved";
            // Wall time used since the origin must be strictly below the cap, and the deadline
            // still ahead. With a 300 s cap, 299 s passes and 300 s is exhausted. A clock earlier
            // than the origin fails its own named check instead of counting as negative usage.
            if (!Check(evidence, ("completed_clock_not_reversed", f.NowUtc >= prior.WindowOriginUtc()),
                    ("completed_original_wall_remaining", (f.NowUtc - prior.WindowOriginUtc()).TotalSeconds < prior.Proposal.MaximumChargeWallSeconds),
                    ("completed_original_deadline_remaining", prior.Proposal.DeadlineUtc > f.NowUtc)))
                return "completed_remote_original_window_exhausted";
            return VoyagerRemoteResumePolicy.RemainingJourneyBlocker(f, evidence);
        }

        /// <summary>
        /// Compares deadline, scope and both charge caps; Blocker only calls it once both proposals
        /// are known non-null.
        /// </summary>
        private static bool SameProposal(VoyagerRecoveryWindowProposal a, VoyagerRecoveryWindowProposal b)
        {
            return a.DeadlineUtc == b.DeadlineUtc && a.Scope == b.Scope &&
                   a.MaximumChargeGameTicks == b.MaximumChargeGameTicks &&
                   a.MaximumChargeWallSeconds == b.MaximumChargeWallSeconds;
        }

        /// <summary>
        /// Needs 13 per-tick costs from the core store, and from the loaded budget above the locked
        /// return floor.
        /// </summary>
        public static string StrictFundingBlocker(
            VoyagerRemoteIdleAdmissionFacts f, NativeResumeDecisionEvidence evidence = null)
        {
            // All three names are marked not reached first, so an early return leaves the later
            // steps recorded that way.
            evidence?.NotReached("completed_resume_cost_observed", "completed_resume_strict_core_funded", "completed_resume_strict_loaded_funded");
            double? cost = f?.MovementReserve?.PerNativeTickEnergyJoules;
            double value = cost ?? double.NaN;
            // The cost is null when the reserve or its per-tick cost is missing, which includes a
            // null f. In that case the method returns before f.CoreEnergyJoules is read. Otherwise
            // the cost must be proved, finite and positive.
            bool? costObserved = f?.MovementReserve != null && cost.HasValue
                ? (bool?)(f.MovementReserve.Proved && !double.IsNaN(value) && !double.IsInfinity(value) && value > 0)
                : null;
            if (!Require(evidence, "completed_resume_cost_observed", costObserved))
                return "completed_remote_strict_cost_unproved";
            double? core = f.CoreEnergyJoules, loaded = f.JourneyBudget?.AvailableLoadedEnergyJoules, floor = f.JourneyBudget?.LockedReturnFloorJoules;
            evidence?.Number("completed_resume_core_j", core);
            evidence?.Number("completed_resume_loaded_j", loaded);
            evidence?.Number("completed_resume_return_floor_j", floor);
            evidence?.Number("completed_resume_per_tick_j", cost);
            // A per-tick cost of 2 J makes need 26 J. Core must then hold at least 26 J, and
            // loaded at least 1026 J over a 1000 J floor.
            double need = 13 * value;
            bool? coreFunded = core.HasValue
                ? (bool?)(!double.IsNaN(core.Value) && !double.IsInfinity(core.Value) && core.Value >= need)
                : null;
            if (!Require(evidence, "completed_resume_strict_core_funded", coreFunded))
                return "completed_remote_strict_core_unfunded";
            // A negative floor or a non-finite value gives false; a missing value gives null.
            bool? loadedFunded = loaded.HasValue && floor.HasValue
                ? (bool?)(!double.IsNaN(loaded.Value) && !double.IsInfinity(loaded.Value) && !double.IsNaN(floor.Value) && !double.IsInfinity(floor.Value) && floor.Value >= 0 && loaded.Value >= floor.Value + need)
                : null;
            if (!Require(evidence, "completed_resume_strict_loaded_funded", loadedFunded))
                return "completed_remote_strict_loaded_unfunded";
            return null;
        }

        /// <summary>
        /// True only when the plan echoes this mode exactly. The completed-remote flags must be set
        /// and every failed, legacy and primary-authorization path unused. New charging must be
        /// prohibited and the scope fixed. The tick cap must be 1 to 18000, and the wall cap
        /// finite, above 0 and at most 300 s. Confirmation must come before the deadline, and the
        /// context fingerprint must match the request. Confirmation must still be required, with
        /// commit not yet allowed. The digest must be canonical, and the candidate tick must equal
        /// the minimum.
        /// </summary>
        public static bool HasMatchingEcho(PrepareOwnedWorldResumeRequest r, PreparedOwnedWorldResumePlan p)
        {
            return p.Prepared && p.RecoveryMode == "continue_completed_remote_last_exit" &&
                p.RecoveryEvidenceVersion == EvidenceVersion && p.CompletedRemoteLastExitContinuationUsed &&
                !p.RemotePrimaryRecoveryAuthorizationUsed && p.ConservedObservedProgressDebitGameTicks == null &&
                p.PriorActionTerminalCompletionAttested && !p.PriorActionTerminalFailureAttested &&
                !p.FailedRemoteLastExitReauthorizationUsed && !p.PriorFailedResumeProvenanceUsed &&
                !p.PriorFailedResumeV2ProvenanceUsed && !p.PriorFailedResumeV3ProvenanceUsed &&
                !p.LegacyLocalMoveUnknownProvenanceUsed &&
                p.NewChargingProhibited && !p.NativeChargeFeasibilityRequiresFreshCapture &&
                p.RecoveryScope == "continue_original_finite_task" &&
                p.MaximumChargeGameTicks >= 1 && p.MaximumChargeGameTicks <= 18000 &&
                !double.IsNaN(p.MaximumChargeWallSeconds) && !double.IsInfinity(p.MaximumChargeWallSeconds) &&
                p.MaximumChargeWallSeconds > 0 && p.MaximumChargeWallSeconds <= 300 &&
                p.InheritedWindowConfirmedAtUtc.HasValue && p.EffectiveRecoveryDeadlineUtc.HasValue &&
                p.InheritedWindowConfirmedAtUtc.Value < p.EffectiveRecoveryDeadlineUtc.Value &&
                p.RemoteRecoveryContextFingerprint == r.ExpectedRemoteRecoveryContextFingerprint &&
                p.ExactEmbeddedIdentityVerified && p.UserConfirmationRequired && !p.CommitAllowedNow &&
                OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(p.ConfirmationDigest) &&
                p.CandidateGameTick.HasValue && p.CandidateGameTick.Value == p.MinimumGameTick;
        }

        /// <summary>
        /// Marks all names not reached, then requires each value in turn and stops at the first
        /// failure. Because &amp;&amp; binds tighter than ||, a check fails either when
        /// evidence.Require fails or, with no evidence, when the value is not true; a null value
        /// therefore fails.
        /// </summary>
        private static bool Check(NativeResumeDecisionEvidence evidence, params (string Name, bool? Value)[] checks)
        {
            evidence?.NotReached(checks.Select(c => c.Name).ToArray());
            foreach (var check in checks) if (evidence != null && !evidence.Require(check.Name, check.Value) || evidence == null && !check.Value.GetValueOrDefault()) return false;
            return true;
        }

        /// <summary>
        /// Same rule as Check for one value: without evidence, null counts as false.
        /// </summary>
        private static bool Require(NativeResumeDecisionEvidence evidence, string name, bool? value)
        {
            return evidence == null ? value.GetValueOrDefault() : evidence.Require(name, value);
        }
    }
}
