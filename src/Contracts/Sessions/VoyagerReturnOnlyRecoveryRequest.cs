/*
 * Return-only recovery request: a required deadline and tick budget, an unstored-loss acceptance
 * flag, and optional expected checkpoint, action and journey identities.
 */
namespace Norretro.Contracts.Sessions
{
    using System;

    public sealed class VoyagerReturnOnlyRecoveryRequest
    {
        public bool AcceptUnstoredProgressLoss { get; set; }
        public DateTimeOffset DeadlineUtc { get; set; }
        public string? ExpectedCheckpointFileFingerprint { get; set; }
        public long? ExpectedCheckpointGameTick { get; set; }
        public string? ExpectedCheckpointId { get; set; }
        public string? ExpectedFlightActionId { get; set; }
        public string? ExpectedJourneyId { get; set; }
        public long MaximumGameTicks { get; set; }
    }
}
