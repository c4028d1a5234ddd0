/*
 * Decides whether the owned primary save may be opened as-is, returning null to allow it or a
 * refusal message. ValidateCandidate runs ValidateRequest before it checks the save's evidence
 * against known progress. HasMatchingEcho then checks that a prepared plan repeats the same narrow
 * terms. A plan passes only if it allows no charging, deadline, scope, prior-outcome provenance or
 * immediate commit.
 */
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
    public static class OwnedSavedWorldOpenPolicy
    {
        /// <summary>
        /// Prepared plans must echo this exact number, or HasMatchingEcho rejects them.
        /// </summary>
        public const int EvidenceVersion = 1;
        public const string AutomationStoppedCode = "SAVED_WORLD_OPEN_AUTOMATION_STOPPED";

        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r)
        {
            // Any field that would continue a task, charge, set a clock or scope, attest a prior
            // outcome, reuse legacy move evidence or carry confirmation refuses the request. This
            // mode can only open the save.
            if (r.RecoveryMode != "open_saved_primary"
                || r.UserConfirmedInConversation
                || r.RecoveryDeadlineUtc.HasValue || !string.IsNullOrEmpty(r.RecoveryScope)
                || r.MaximumChargeGameTicks != 0L || r.MaximumChargeWallSeconds != 0d
                || OwnedWorldRecoveryPolicy.HasPriorFailedResumeWitness(r)
                || r.PriorActionKnownTerminalCompleted.HasValue || !string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint)
                || !string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson)
                || !string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash))
                return "Saved-world opening accepts no task continuation, charging, new clock, outcome attestation or prepare confirmation.";
            // With loss accepted, both ticks must be present and non-negative, and the saved tick
            // must be strictly below the floor. For example, a floor of 500 and a saved tick of
            // 420 discards 80 ticks, while a saved tick of 500 is refused because nothing would be
            // lost.
            if (r.AcceptUnstoredProgressLoss)
            {
                return r.MinimumRecoveryGameTick.HasValue && r.MinimumRecoveryGameTick >= 0
                    && r.ExpectedRecoveryGameTick.HasValue && r.ExpectedRecoveryGameTick >= 0
                    && r.ExpectedRecoveryGameTick < r.MinimumRecoveryGameTick
                    ? null
                    : "Discarding unstored progress requires the exact known progress floor and exact saved-primary tick together.";
            }
            // Without acceptance, any tick override at all is refused.
            return r.MinimumRecoveryGameTick.HasValue || r.ExpectedRecoveryGameTick.HasValue
                ? "Tick overrides require explicit acceptance of the exact unstored progress loss."
                : null;
        }

        public static string ValidateCandidate(
            PrepareOwnedWorldResumeRequest r, long knownProgress, string currentVersion, OwnedSavePrefixEvidence source)
        {
            var requestError = ValidateRequest(r);
            if (requestError != null) return requestError;
            // Versions are compared by exact string equality, so any version difference refuses
            // the save.
            if (!source.MatchesExpectedIdentity || !source.Peaceful
                || source.GameVersion != currentVersion)
                return "The complete saved primary must prove its exact owned identity, peaceful mode and current Native version.";
            if (r.AcceptUnstoredProgressLoss)
            {
                // The approved ticks must still equal the live known progress and the save's own
                // tick. If either moved after approval, the load is refused.
                return r.MinimumRecoveryGameTick == knownProgress && r.ExpectedRecoveryGameTick == source.GameTick
                    ? null
                    : "The approved progress floor or saved-primary tick changed; no load is allowed.";
            }
            // Without accepted loss, the save must be at or ahead of known progress: with known
            // progress 1000, a save at 1000 passes and one at 999 is refused.
            return source.GameTick >= knownProgress
                ? null
                : "The saved primary is older than known progress; explicit exact progress-loss acceptance is required.";
        }

        /// <summary>
        /// The plan must be prepared, require confirmation without allowing commit yet, and have
        /// its candidate tick equal to its minimum. It must also report non-negative discarded
        /// ticks, leave every provenance and attestation flag false, and carry a non-empty digest.
        /// </summary>
        public static bool HasMatchingEcho(PreparedOwnedWorldResumePlan p)
            => p.Prepared && p.RecoveryMode == "open_saved_primary"
               && p.RecoveryEvidenceVersion == EvidenceVersion
               && p.OpensSavedWorldOnly && p.PreviousAutomationRemainsStopped
               && p.NewChargingProhibited && p.ExactEmbeddedIdentityVerified
               && p.UserConfirmationRequired && !p.CommitAllowedNow
               && p.CandidateGameTick == p.MinimumGameTick && p.DiscardedUnstoredProgressGameTicks >= 0
               && !p.EffectiveRecoveryDeadlineUtc.HasValue && p.MaximumChargeGameTicks == 0
               && p.MaximumChargeWallSeconds == 0d
               && string.IsNullOrEmpty(p.RecoveryScope)
               && !p.NativeChargeFeasibilityRequiresFreshCapture && !p.PriorFailedResumeProvenanceUsed
               && !p.PriorFailedResumeV2ProvenanceUsed && !p.PriorFailedResumeV3ProvenanceUsed
               && !p.PriorActionTerminalFailureAttested && !p.PriorActionTerminalCompletionAttested
               && !p.FailedRemoteLastExitReauthorizationUsed && !p.CompletedRemoteLastExitContinuationUsed
               && !p.RemotePrimaryRecoveryAuthorizationUsed && !p.ConservedObservedProgressDebitGameTicks.HasValue
               && !p.LegacyLocalMoveUnknownProvenanceUsed
               && !string.IsNullOrEmpty(p.ConfirmationDigest);
    }
}
