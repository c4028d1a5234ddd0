/*
 * Mutable bag of facts about a remote resume, filled in elsewhere and read by
 * `VoyagerRemotePrimaryRecoveryPolicy.Blocker` and the finite-journey budget check. The booleans
 * are proofs that must hold, and the longs are game ticks or tick counts compared against one
 * another.
 */
namespace Norretro.Bridge.Core.Safety
{
    using System;
    using Norretro.Contracts.Sessions;

    public sealed class VoyagerRemoteResumeFacts
    {
        public bool DefaultLastExit { get; set; }
        public bool ExactOwnedIdentityAndVersion { get; set; }
        public bool Peaceful { get; set; }
        public bool FullSourceAndPrimaryEvidence { get; set; }
        public bool ExactDurableJourneyAndCheckpoint { get; set; }
        public bool QuarantineMatchesOriginalAction { get; set; }
        public bool OriginalJournalCheckpointPresent { get; set; }
        public bool RemoteLandedOutbound { get; set; }
        public bool CheckpointFlightSucceededWithoutReload { get; set; }
        public bool CompletedSavedLandingAdmissionProved { get; set; }
        public long SourceGameTick { get; set; }
        public long PrimaryGameTick { get; set; }
        public long TicketMinimumGameTick { get; set; }
        public long LastAccountedGameTick { get; set; }
        /// <summary>
        /// Null means no landing was observed, and `Blocker` then stops with the rollback-forbidden
        /// code.
        /// </summary>
        public long? LastLandedGameTick { get; set; }
        public long SpentGameTicks { get; set; }
        public long MaximumGameTicks { get; set; }
        public long ReturnReserveGameTicks { get; set; }
        public DateTimeOffset NowUtc { get; set; }
        public DateTimeOffset OriginalDeadlineUtc { get; set; }
        public DateTimeOffset OriginalIssuedAtUtc { get; set; }
        /// <summary>
        /// Null means no new window was proposed; `Blocker` records a null remaining time and stops
        /// with new-authority-required.
        /// </summary>
        public VoyagerRecoveryWindowProposal RecoveryProposal { get; set; }
    }
}
