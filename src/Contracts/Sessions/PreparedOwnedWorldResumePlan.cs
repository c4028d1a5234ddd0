/*
 * Result of preparing an owned-world resume, held as plain settable data. It records whether a
 * plan was prepared and may commit now, any user confirmation text, the tick and wall-time budgets
 * that apply, expected identities and versions, and a long run of flags saying which authorization
 * or provenance path was taken. Several members share a name and type with
 * PrepareOwnedWorldResumeRequest, such as the charge limits, recovery mode and scope, and the
 * surface recovery target, so the two can be compared field by field.
 */
namespace Norretro.Contracts.Sessions
{
    using System;
    using Norretro.Contracts.Factory;

    public sealed class PreparedOwnedWorldResumePlan
    {
        public long AdditionalVoyagerGameTicks { get; set; }
        public long? CandidateGameTick { get; set; }
        /// <summary>
        /// Stored separately from Prepared further down. Nothing in this class keeps the two
        /// consistent, so readers must check both.
        /// </summary>
        public bool CommitAllowedNow { get; set; }
        public bool CompletedRemoteLastExitContinuationUsed { get; set; }
        public bool CompletedSavedLandingAdmissionUsed { get; set; }
        /// <summary>
        /// Both strings are nullable and sit beside the UserConfirmationRequired flag. No link
        /// between them is enforced here.
        /// </summary>
        public string? ConfirmationDigest { get; set; }
        public string? ConfirmationPrompt { get; set; }
        /// <summary>
        /// Nullable tick counts keep an unset value apart from zero, while plain long members such
        /// as EffectiveJourneyMaximumGameTicks read zero when never assigned.
        /// </summary>
        public long? ConservedObservedProgressDebitGameTicks { get; set; }
        public long? DiscardedUnstoredProgressGameTicks { get; set; }
        public long EffectiveJourneyMaximumGameTicks { get; set; }
        /// <summary>
        /// Effective and original deadlines are kept side by side, and both are nullable.
        /// </summary>
        public DateTimeOffset? EffectiveRecoveryDeadlineUtc { get; set; }
        public bool ExactEmbeddedIdentityVerified { get; set; }
        public int ExpectedPlanetId { get; set; }
        public string ExpectedRenamedLastExitContentHash { get; set; }
        public bool FailedLandingRecoveryAuthorizationUsed { get; set; }
        public bool FailedRemoteLastExitReauthorizationUsed { get; set; }
        public DateTimeOffset? InheritedWindowConfirmedAtUtc { get; set; }
        public string LegacyLocalMoveUnknownEvidenceHash { get; set; }
        public bool LegacyLocalMoveUnknownKindCallerAttested { get; set; }
        public bool LegacyLocalMoveUnknownProvenanceUsed { get; set; }
        public long MaximumChargeGameTicks { get; set; }
        public double MaximumChargeWallSeconds { get; set; }
        public long MinimumGameTick { get; set; }
        public bool NativeChargeFeasibilityRequiresFreshCapture { get; set; }
        public bool NativeOriginalOutcomeProved { get; set; }
        public bool NewChargingProhibited { get; set; }
        public bool OpensExactLastExitOnly { get; set; }
        public bool OpensSavedWorldOnly { get; set; }
        public string? OriginalFailedFlightActionId { get; set; }
        public DateTimeOffset? OriginalJourneyDeadlineUtc { get; set; }
        public long? OriginalJourneyMaximumGameTicks { get; set; }
        public string? PlanToken { get; set; }
        public bool Prepared { get; set; }
        public bool PreviousAutomationRemainsStopped { get; set; }
        public bool PriorActionTerminalCompletionAttested { get; set; }
        public bool PriorActionTerminalFailureAttested { get; set; }
        /// <summary>
        /// Three provenance flags for prior failed resumes, each set on its own.
        /// </summary>
        public bool PriorFailedResumeProvenanceUsed { get; set; }
        public bool PriorFailedResumeV2ProvenanceUsed { get; set; }
        public bool PriorFailedResumeV3ProvenanceUsed { get; set; }
        /// <summary>
        /// A plain int, so a plan that never sets it reports version zero.
        /// </summary>
        public int RecoveryEvidenceVersion { get; set; }
        public string RecoveryMode { get; set; }
        public string? RecoveryScope { get; set; }
        public bool RemotePrimaryRecoveryAuthorizationUsed { get; set; }
        public string RemoteRecoveryContextFingerprint { get; set; }
        public bool RenamedLastExitIdentityRestorationPlanned { get; set; }
        /// <summary>
        /// Nested preview with its own deadlines and tick counts. It is null when there is no
        /// return-only continuation.
        /// </summary>
        public ReturnOnlyContinuationPreview? ReturnOnlyContinuation { get; set; }
        public long SavedLandingAccountingAnchorGameTick { get; set; }
        public string? SourceGameVersion { get; set; }
        public long? SuccessfulFlightWitnessRetiredAtGameTick { get; set; }
        public bool SuccessfulOutboundSurfaceSourceUsed { get; set; }
        public long? SurfaceRecoveryExpectedSourceGameTick { get; set; }
        /// <summary>
        /// Surface recovery limits use the same two units as the charge limits: wall seconds as a
        /// double and work as game ticks in a long.
        /// </summary>
        public double SurfaceRecoveryMaximumWallSeconds { get; set; }
        public long SurfaceRecoveryMaximumWorkGameTicks { get; set; }
        public Vector3Snapshot? SurfaceRecoveryTarget { get; set; }
        public string TargetGameVersion { get; set; }
        public bool UserConfirmationRequired { get; set; }
    }
}
