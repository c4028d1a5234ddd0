/*
 * Holds the inputs and the result of a return-only continuation check, plus one projection that
 * limits a tick count by a bounded return leg. Only PlanTicks computes anything here; the facts
 * and decision types are plain property bags.
 */
using System;
using System.Linq;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety
{
    public static class VoyagerReturnHorizonProjection
    {
        public static long? PlanTicks(long protectedRemaining, long originalReturnLeg)
        {
            // Returns null for a negative remaining count or a return leg outside 3600 to 108000
            // inclusive. For example, (5000, 7200) gives 5000, (9000, 7200) gives 7200, and (9000,
            // 3599) gives null.
            if (protectedRemaining < 0 || originalReturnLeg < 3600 || originalReturnLeg > 108000) return null;
            return Math.Min(protectedRemaining, originalReturnLeg);
        }
    }

    public sealed class VoyagerReturnOnlyContinuationFacts
    {
        /// <summary>
        /// These nullable members keep an unset value distinct from false or zero.
        /// </summary>
        public bool? ExactOwnedNative { get; set; }
        public bool? ExactTaskCredentialSession { get; set; }
        public bool? OriginalCheckpointWitness { get; set; }
        public bool? JournalBound { get; set; }
        public bool? NoPendingRecovery { get; set; }
        public bool? RemoteReturnPhase { get; set; }
        public bool? CompleteSourceFiles { get; set; }
        public long? SourceGameTick { get; set; }
        public long? PrimaryGameTick { get; set; }
        public long? CredentialMinimumGameTick { get; set; }
        public long? PreservedBoundaryGameTick { get; set; }
        public bool? PreservedBoundaryProved { get; set; }
        /// <summary>
        /// These non-nullable members read as zero or default when never assigned.
        /// </summary>
        public long TaskStartedAtGameTick { get; set; }
        public long OriginalMaximumGameTicks { get; set; }
        public long OriginalReturnLimitGameTicks { get; set; }
        public DateTimeOffset OriginalDeadlineUtc { get; set; }
        public DateTimeOffset? ProposedWallDeadlineUtc { get; set; }
        public DateTimeOffset NowUtc { get; set; }
    }

    public sealed class VoyagerReturnOnlyContinuationDecision
    {
        /// <summary>
        /// Internal setters mean only this assembly can fill in a decision.
        /// </summary>
        public bool SourceEligible { get; internal set; }
        public long? RemainingGameTicks { get; internal set; }
        public DateTimeOffset? EffectiveDeadlineUtc { get; internal set; }
        public bool RequiresNewWallAuthority { get; internal set; }
        public NativeResumeFailureSnapshot FirstFailure { get; internal set; }
    }
}
