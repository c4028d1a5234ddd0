/*
 * Decides whether a remote native continuation may start, returning the first failing reason code,
 * or null once every check passes. Blocker checks identity, file-evidence and provenance flags,
 * then hands off to RemainingJourneyBlocker, which requires a successful outbound flight and
 * consistent tick ordering, and that in turn hands off to FiniteJourneyBudgetBlocker for the tick
 * and wall-clock budgets. The two inner steps can log each named check into an optional evidence
 * object through Require.
 */
using System;
using System.Linq;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Exact facts required before remote native continuation may start.</summary>
    public static class VoyagerRemoteResumePolicy
    {
        public const int EvidenceVersion = 1;

        /// <summary>
        /// Checks run in a fixed order, so the first failed group decides the returned code and
        /// hides any later failures.
        /// </summary>
        public static string Blocker(VoyagerRemoteResumeFacts f)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            if (!f.DefaultLastExit) return "remote_resume_fixed_last_exit_required";
            if (!f.ExactOwnedIdentityAndVersion || !f.Peaceful) return "remote_resume_native_identity_unproved";
            if (!f.FullSourceAndPrimaryEvidence) return "remote_resume_full_file_evidence_unproved";
            if (!f.ExactDurableJourneyAndCheckpoint || !f.QuarantineMatchesOriginalAction || !f.OriginalJournalCheckpointPresent)
                return "remote_resume_original_provenance_unproved";
            return RemainingJourneyBlocker(f);
        }

        internal static string RemainingJourneyBlocker(VoyagerRemoteResumeFacts f, NativeResumeDecisionEvidence evidence = null)
        {
            if (!Require(evidence,
                    ("remaining_remote_landed", f.RemoteLandedOutbound),
                    ("remaining_successful_outbound", f.CheckpointFlightSucceededWithoutReload)))
                return "remote_resume_successful_outbound_required";
            // The source tick must be at least every recorded progress tick, or resuming from it
            // would roll back newer progress; a null landing tick fails here because lifted
            // comparisons with null are false.
            if (!Require(evidence,
                ("remaining_primary_nonnegative", f.PrimaryGameTick >= 0),
                ("remaining_minimum_nonnegative", f.TicketMinimumGameTick >= 0),
                ("remaining_accounted_nonnegative", f.LastAccountedGameTick >= 0),
                ("remaining_landing_observed", f.LastLandedGameTick != null),
                ("remaining_landing_nonnegative", f.LastLandedGameTick >= 0),
                ("remaining_source_covers_primary", f.SourceGameTick >= f.PrimaryGameTick),
                ("remaining_source_covers_minimum", f.SourceGameTick >= f.TicketMinimumGameTick),
                ("remaining_source_covers_accounted", f.SourceGameTick >= f.LastAccountedGameTick),
                ("remaining_source_covers_landing", f.SourceGameTick >= f.LastLandedGameTick)))
                return "remote_resume_newer_progress_rollback_forbidden";
            return FiniteJourneyBudgetBlocker(f, evidence);
        }

        internal static string FiniteJourneyBudgetBlocker(VoyagerRemoteResumeFacts f, NativeResumeDecisionEvidence evidence = null,
            long progressLossDebit = 0)
        {
            var proposal = f.RecoveryProposal;
            if (proposal != null)
            {
                // A supplied proposal must pass ProposalBlocker first, and its code is returned
                // unchanged.
                var proposalBlocker = VoyagerRecoveryWindowPolicy.ProposalBlocker(
                    proposal, f.NowUtc, f.OriginalIssuedAtUtc, f.OriginalDeadlineUtc, f.ReturnReserveGameTicks);
                if (proposalBlocker != null)
                {
                    // Records the invalid proposal as a failed check before returning.
                    evidence?.Require("remaining_existing_proposal_valid", false);
                    return proposalBlocker;
                }
            }
            // Without a proposal, the original deadline and maximum apply.
            var effectiveDeadline = f.RecoveryProposal?.DeadlineUtc ?? f.OriginalDeadlineUtc;
            var allowedTicks = VoyagerRecoveryWindowPolicy.EffectiveMaximumGameTicks(f.MaximumGameTicks, f.RecoveryProposal);
            evidence?.Number("additional_voyager_ticks", f.RecoveryProposal?.AdditionalVoyagerGameTicks ?? 0);
            evidence?.Number("effective_maximum_ticks", allowedTicks);
            evidence?.Number("progress_loss_debit_ticks", progressLossDebit);
            // When reached through RemainingJourneyBlocker, LastLandedGameTick is already known to
            // be non-null. The tick sum uses decimal so large longs cannot overflow. For example,
            // spent 1000, debit 0, source 5000, landed 4000 and reserve 3600 need 1000 + 1000 +
            // 3600 + 14 = 5614 allowed ticks. The wall check with reserve 3600 needs more than 60
            // + 1 + 0.0167 seconds left.
            if (!Require(evidence,
                ("remaining_spent_nonnegative", f.SpentGameTicks >= 0),
                ("remaining_progress_debit_nonnegative", progressLossDebit >= 0),
                ("remaining_maximum_positive", f.MaximumGameTicks >= 1),
                ("remaining_return_minimum", f.ReturnReserveGameTicks >= 3600),
                ("remaining_original_tick_reserve", allowedTicks != null
                    && (decimal)f.SpentGameTicks + progressLossDebit + f.SourceGameTick - f.LastLandedGameTick.Value
                      + f.ReturnReserveGameTicks + 1m + 13m <= allowedTicks.Value),
                ("remaining_clock_observed", f.NowUtc != default),
                ("remaining_deadline_observed", f.OriginalDeadlineUtc != default),
                ("remaining_original_wall_reserve", (effectiveDeadline - f.NowUtc).TotalSeconds
                    > f.ReturnReserveGameTicks / 60.0 + 1 + 60.0 / 3600.0)))
                return "remote_resume_original_return_time_insufficient";
            return null;
        }

        /// <summary>
        /// Without evidence this stops at the first unproved check. With evidence, every name is
        /// first marked not reached, then each is recorded in order until evidence.Require rejects
        /// one, so later names stay unreached. All values are computed before the call either way.
        /// </summary>
        private static bool Require(NativeResumeDecisionEvidence evidence, params (string Check, bool Proved)[] checks)
        {
            evidence?.NotReached(checks.Select(c => c.Check).ToArray());
            foreach (var check in checks)
                if (evidence == null ? !check.Proved : !evidence.Require(check.Check, check.Proved)) return false;
            return true;
        }
    }
}
