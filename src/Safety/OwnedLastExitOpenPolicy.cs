/*
 * Validates a request and a candidate for reopening the fixed saved LastExit, and checks the
 * echoed plan. ValidateCandidate runs ValidateRequest first, then compares the save evidence with
 * the request and the current game. Each validator returns null on success or one message text.
 * ConfirmsEcho accepts only a prepared plan whose flags restate the same limits.
 */
using Contracts = Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety;

    /// <summary>Replayable, no-target contract for resuming exactly the fixed engine
    /// LastExit: no charging, no rollback, no player execution, and no outcome evidence.</summary>
    public static class OwnedLastExitOpenPolicy
    {
        /// <summary>
        /// ConfirmsEcho requires the plan to report exactly this evidence version.
        /// </summary>
        public const int EvidenceVersion = 1;

        public static string? ValidateRequest(Contracts.PrepareOwnedWorldResumeRequest r)
        {
            // The request must carry no authority of any kind: no user confirmation, loss
            // acceptance, deadline, scope, charge budget, extra ticks, surface target, prior
            // witness or legacy evidence. Its expected tick must also equal a non-negative minimum
            // tick.
            if (r.RecoveryMode != "open_saved_last_exit" ||
                    r.UserConfirmedInConversation || r.AcceptUnstoredProgressLoss ||
                    r.MinimumRecoveryGameTick is not >= 0 ||
                    r.ExpectedRecoveryGameTick != r.MinimumRecoveryGameTick ||
                    r.RecoveryDeadlineUtc is not null || !string.IsNullOrEmpty(r.RecoveryScope) ||
                    r.MaximumChargeGameTicks != 0 || r.MaximumChargeWallSeconds != 0 ||
                    r.AdditionalVoyagerGameTicks != 0 || r.SurfaceRecoveryTarget is not null ||
                    OwnedWorldRecoveryPolicy.HasPriorFailedResumeWitness(r) ||
                    r.PriorActionKnownTerminalCompleted is not null ||
                    !string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint) ||
                    !string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson) ||
                    !string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash))
                return "Exact LastExit opening requires equal disclosed current tick/floor and accepts no rollback, execution, charging or outcome authority.";
            return null;
        }

        public static string? ValidateCandidate(Contracts.PrepareOwnedWorldResumeRequest r,
            long knownProgress, string nativeVersion, OwnedSavePrefixEvidence source)
        {
            var request = ValidateRequest(r);
            if (request is not null) return request;
            // The source must match the expected identity, be peaceful, share the native version,
            // sit on the expected tick and not be behind known progress; for example, source tick
            // 500 with known progress 520 is refused.
            if (!source.MatchesExpectedIdentity || !source.Peaceful ||
                    source.GameVersion != nativeVersion ||
                    source.GameTick != r.ExpectedRecoveryGameTick ||
                    source.GameTick < knownProgress)
                return "The complete fixed LastExit must be the exact owned, current-version peaceful source covering all known progress.";
            return null;
        }

        /// <summary>
        /// Commit must be disallowed now while user confirmation is still required, and the
        /// candidate tick must equal the minimum with no discarded progress.
        /// </summary>
        public static bool ConfirmsEcho(Contracts.PreparedOwnedWorldResumePlan p) =>
            p.Prepared && p.RecoveryMode == "open_saved_last_exit" &&
            p.RecoveryEvidenceVersion == EvidenceVersion && p.OpensExactLastExitOnly &&
            p.OpensSavedWorldOnly && p.PreviousAutomationRemainsStopped &&
            p.NewChargingProhibited && p.ExactEmbeddedIdentityVerified &&
            p.UserConfirmationRequired && !p.CommitAllowedNow &&
            p.CandidateGameTick == p.MinimumGameTick &&
            p.DiscardedUnstoredProgressGameTicks == 0 &&
            p.EffectiveRecoveryDeadlineUtc is null && p.MaximumChargeGameTicks == 0 &&
            p.MaximumChargeWallSeconds == 0 && string.IsNullOrEmpty(p.RecoveryScope) &&
            !string.IsNullOrEmpty(p.ConfirmationDigest);
}
