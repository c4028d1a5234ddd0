/*
 * Input for preparing a resume of an owned world. It holds a required RecoveryMode string,
 * optional expected hashes, fingerprints, tokens and ticks that the caller pins, budget limits in
 * game ticks and wall seconds, and explicit flags for accepting unstored progress loss and for
 * user confirmation. No checks happen here.
 */
namespace Norretro.Contracts.Sessions
{
    using System;
    using Norretro.Contracts.Factory;

    public sealed class PrepareOwnedWorldResumeRequest
    {
        public bool AcceptUnstoredProgressLoss { get; set; }
        public long AdditionalVoyagerGameTicks { get; set; }
        public string? ExpectedLegacyLocalMoveUnknownEvidenceHash { get; set; }
        public long? ExpectedRecoveryGameTick { get; set; }
        public string? ExpectedRemoteRecoveryContextFingerprint { get; set; }
        public string? ExpectedRenamedLastExitContentHash { get; set; }
        public string? LegacyLocalMoveUnknownEvidenceJson { get; set; }
        /// <summary>
        /// Charge limits come in two units, game ticks as a long and wall time as seconds in a
        /// double. Nothing here relates one to the other.
        /// </summary>
        public long MaximumChargeGameTicks { get; set; }
        public double MaximumChargeWallSeconds { get; set; }
        public long? MinimumRecoveryGameTick { get; set; }
        /// <summary>
        /// Two separate nullable flags let a caller report completed, failed, or leave either
        /// unset. Nothing here stops both from being true.
        /// </summary>
        public bool? PriorActionKnownTerminalCompleted { get; set; }
        public bool? PriorActionKnownTerminalFailed { get; set; }
        public string? PriorConsumedResumeToken { get; set; }
        public string? PriorIntermediateSourceFingerprint { get; set; }
        public string? PriorLegacySourceFingerprint { get; set; }
        public string? PriorSourceFingerprint { get; set; }
        public DateTimeOffset? RecoveryDeadlineUtc { get; set; }
        public string RecoveryMode { get; set; }
        public string? RecoveryScope { get; set; }
        public bool RestoreRenamedLastExitIdentity { get; set; }
        public string? ResumeToken { get; set; }
        public long? SurfaceRecoveryExpectedSourceGameTick { get; set; }
        public Vector3Snapshot? SurfaceRecoveryTarget { get; set; }
        public bool UserConfirmedInConversation { get; set; }
    }
}
