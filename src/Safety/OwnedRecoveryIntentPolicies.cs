/*
 * Two stateless policies decide whether an owned world may be opened, either from a fixed LastExit
 * or from the saved primary. Each policy first screens the request with ValidateRequest.
 * ValidateCandidate runs that screen again, then checks the save evidence against known progress
 * and the current game version. An echo check then confirms that the prepared plan carries the
 * same restrictions. Validators return null on success and an error message otherwise, and neither
 * policy accepts charging, deadlines, scopes or prior-outcome evidence.
 */
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Exact opening of the complete fixed LastExit.</summary>
    public static class OwnedLastExitOpenPolicy
    {
        /// <summary>
        /// ConfirmsEcho compares this with the plan's RecoveryEvidenceVersion, so a plan carrying
        /// any other version fails the echo.
        /// </summary>
        public const int EvidenceVersion = 1;
        /// <summary>
        /// Only the mode, a non-negative MinimumRecoveryGameTick and an equal
        /// ExpectedRecoveryGameTick may be set. A null floor, floor 500 with expected 499, or any
        /// charge, deadline, scope or provenance field yields the single error.
        /// </summary>
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r)
            => r.RecoveryMode != "open_saved_last_exit" || r.UserConfirmedInConversation || r.AcceptUnstoredProgressLoss
               || !(r.MinimumRecoveryGameTick is long floor && floor >= 0 && r.ExpectedRecoveryGameTick == floor)
               || r.RecoveryDeadlineUtc != null
               || !string.IsNullOrEmpty(r.RecoveryScope) || r.MaximumChargeGameTicks != 0 || r.MaximumChargeWallSeconds != 0
               || r.AdditionalVoyagerGameTicks != 0 || r.SurfaceRecoveryTarget != null || OwnedWorldRecoveryPolicy.HasPriorFailedResumeWitness(r)
               || r.PriorActionKnownTerminalCompleted != null || !string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint)
               || !string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson) || !string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash)
                ? "Exact LastExit opening requires equal disclosed current tick/floor and accepts no rollback, execution, charging or outcome authority." : null;
        public static string ValidateCandidate(PrepareOwnedWorldResumeRequest r, long knownProgress, string nativeVersion, OwnedSavePrefixEvidence source)
        {
            // Rerunning the request screen means a candidate cannot pass on a request that
            // ValidateRequest alone would refuse.
            var requestError = ValidateRequest(r);
            // Example: expected tick 500, source tick 500 and known progress 480 passes, while
            // known progress 510 fails because the save would not cover it.
            return requestError != null ? requestError : source.MatchesExpectedIdentity && source.Peaceful && source.GameVersion == nativeVersion
               && source.GameTick == r.ExpectedRecoveryGameTick && source.GameTick >= knownProgress
                ? null : "The complete fixed LastExit must be the exact owned, current-version peaceful source covering all known progress.";
        }
        /// <summary>
        /// Accepts only a plan that opens the exact LastExit with zero discarded ticks and a
        /// candidate tick equal to its floor. The plan must also have no charging or deadline,
        /// still require user confirmation, not allow commit yet, and carry a digest.
        /// </summary>
        public static bool ConfirmsEcho(PreparedOwnedWorldResumePlan p) => p.Prepared && p.RecoveryMode == "open_saved_last_exit"
            && p.RecoveryEvidenceVersion == EvidenceVersion && p.OpensExactLastExitOnly && p.OpensSavedWorldOnly && p.PreviousAutomationRemainsStopped
            && p.NewChargingProhibited && p.ExactEmbeddedIdentityVerified && p.UserConfirmationRequired && !p.CommitAllowedNow
            && p.CandidateGameTick == p.MinimumGameTick && p.DiscardedUnstoredProgressGameTicks == 0
            && p.EffectiveRecoveryDeadlineUtc == null && p.MaximumChargeGameTicks == 0 && p.MaximumChargeWallSeconds == 0
            && string.IsNullOrEmpty(p.RecoveryScope) && !string.IsNullOrEmpty(p.ConfirmationDigest);
    }

    /// <summary>Explicit peaceful saved-primary opening; earns no authority.</summary>
    public static class OwnedSavedWorldOpenPolicy
    {
        public const int EvidenceVersion = 1;
        public const string AutomationStoppedCode = "SAVED_WORLD_OPEN_AUTOMATION_STOPPED";
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r)
        {
            // Any forbidden field fails here first, before the tick rules below are considered.
            if (r.RecoveryMode != "open_saved_primary" || r.UserConfirmedInConversation || r.RecoveryDeadlineUtc != null
                || !string.IsNullOrEmpty(r.RecoveryScope) || r.MaximumChargeGameTicks != 0 || r.MaximumChargeWallSeconds != 0
                || OwnedWorldRecoveryPolicy.HasPriorFailedResumeWitness(r) || r.PriorActionKnownTerminalCompleted != null
                || !string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint)
                || !string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson)
                || !string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash))
                return "Saved-world opening accepts no task continuation, charging, new clock, outcome attestation or prepare confirmation.";
            if (r.AcceptUnstoredProgressLoss)
                return r.MinimumRecoveryGameTick is long floor && floor >= 0 && r.ExpectedRecoveryGameTick is long target && target >= 0 && target < floor
                    ? null : "Discarding unstored progress requires the exact known progress floor and exact saved-primary tick together.";
            // Without loss acceptance, setting either tick is refused.
            return r.MinimumRecoveryGameTick != null || r.ExpectedRecoveryGameTick != null ? "Tick overrides require explicit acceptance of the exact unstored progress loss." : null;
        }
        public static string ValidateCandidate(PrepareOwnedWorldResumeRequest r, long knownProgress, string currentVersion, OwnedSavePrefixEvidence source)
        {
            var requestError = ValidateRequest(r);
            if (requestError != null) return requestError;
            if (!source.MatchesExpectedIdentity || !source.Peaceful || source.GameVersion != currentVersion)
                return "The complete saved primary must prove its exact owned identity, peaceful mode and current Native version.";
            // The approved ticks must still equal live known progress and the save's tick. A floor
            // approved at 1000 fails if progress has since reached 1010.
            if (r.AcceptUnstoredProgressLoss)
                return r.MinimumRecoveryGameTick == knownProgress && r.ExpectedRecoveryGameTick == source.GameTick ? null
                       : "The approved progress floor or saved-primary tick changed; no load is allowed.";
            // Without loss acceptance the save must cover known progress, so an equal or newer
            // tick passes.
            return source.GameTick < knownProgress ? "The saved primary is older than known progress; explicit exact progress-loss acceptance is required." : null;
        }
        /// <summary>
        /// Unlike ConfirmsEcho, discarded ticks may be positive here. Every prior-failure,
        /// attestation, remote authorization and legacy provenance flag must be off, with no
        /// progress debit recorded.
        /// </summary>
        public static bool HasMatchingEcho(PreparedOwnedWorldResumePlan p) => p.Prepared && p.RecoveryMode == "open_saved_primary"
            && p.RecoveryEvidenceVersion == EvidenceVersion && p.OpensSavedWorldOnly && p.PreviousAutomationRemainsStopped && p.NewChargingProhibited
            && p.ExactEmbeddedIdentityVerified && p.UserConfirmationRequired && !p.CommitAllowedNow
            && p.CandidateGameTick == p.MinimumGameTick && p.DiscardedUnstoredProgressGameTicks >= 0
            && p.EffectiveRecoveryDeadlineUtc == null && p.MaximumChargeGameTicks == 0 && p.MaximumChargeWallSeconds == 0
            && string.IsNullOrEmpty(p.RecoveryScope) && !p.NativeChargeFeasibilityRequiresFreshCapture
            && !p.PriorFailedResumeProvenanceUsed && !p.PriorFailedResumeV2ProvenanceUsed && !p.PriorFailedResumeV3ProvenanceUsed
            && !p.PriorActionTerminalFailureAttested && !p.PriorActionTerminalCompletionAttested
            && !p.FailedRemoteLastExitReauthorizationUsed && !p.CompletedRemoteLastExitContinuationUsed
            && !p.RemotePrimaryRecoveryAuthorizationUsed && p.ConservedObservedProgressDebitGameTicks == null
            && !p.LegacyLocalMoveUnknownProvenanceUsed && !string.IsNullOrEmpty(p.ConfirmationDigest);
    }
}
