/*
 * Tracks one checkpoint idle handoff from its start until it is admitted or fails.
 * ObservePostPhysics checks the binding, the tick sequence and timing, then the idle decision, and
 * admits the handoff. CheckObservationDeadline rejects it if it is not admitted within two seconds
 * of the start. The first failure is kept as a copy, and once it is set both methods do nothing.
 */
using System; using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Safety {
    public sealed class VoyagerCheckpointIdleHandoff {
        public VoyagerCheckpointIdleHandoff(
            string actionId, long startedTick, DateTimeOffset startedUtc)
        {
            ActionId = actionId;
            // Starting the last observed tick at the start tick means the first observation must
            // be at the start tick or the next one.
            StartedTick = LastObservedTick = startedTick;
            StartedUtc = startedUtc;
        }

        public string ActionId { get; }
        public long StartedTick { get; }
        public DateTimeOffset StartedUtc { get; }
        public long LastObservedTick { get; private set; }
        public bool Admitted { get; private set; }
        public long? AdmittedAtGameTick { get; private set; }
        private NativeResumeFailureSnapshot _failure;
        public NativeResumeFailureSnapshot FirstFailure
            => _failure?.Copy();

        public void ObservePostPhysics(
            long tick, DateTimeOffset now, bool? exactBinding,
            VoyagerRemoteIdleAdmissionDecision decision,
            NativeResumeDecisionEvidence evidence)
        {
            if (_failure != null) return;
            evidence.NotReached(
                "exact_checkpoint_idle_binding", "native501_sequence",
                "strict_idle", "healthy_takeover");

            // A tick may repeat or advance by one: with a last tick of 100, 101 passes and 102
            // fails. Subtracting as decimal cannot overflow for extreme long values. The
            // two-second window applies only until admission.
            if (!evidence.Require(
                    "exact_checkpoint_idle_binding", exactBinding)
                || !evidence.Require("native501_sequence",
                    tick >= LastObservedTick
                        && (decimal)tick - (decimal)LastObservedTick
                            <= decimal.One
                        && now >= StartedUtc
                        && (Admitted || (now - StartedUtc).TotalSeconds <= 2.0))) {
                Reject(evidence.Failure(
                    "return_only_checkpoint_idle_binding_unproved"));
                return;
            }
            // The decision's own failure evidence takes precedence. Otherwise its blocker code, or
            // a default code, is recorded.
            if (!evidence.Require("strict_idle", decision.Proved)) {
                Reject(decision.FailureEvidence ?? evidence.Failure(
                    decision.BlockerCode
                        ?? "return_only_checkpoint_idle_unproved",
                    decision.CaptureStage));
                return;
            }

            evidence.Require("healthy_takeover", true);
            LastObservedTick = tick;
            Admitted = true;
            // Keeps the tick of the first admission. Later successful observations move
            // LastObservedTick but not this.
            AdmittedAtGameTick ??= tick;
        }

        public void Reject(NativeResumeFailureSnapshot failure)
        {
            // Only the first rejection is kept, and later ones are dropped.
            _failure ??= failure.Copy();
        }

        public void CheckObservationDeadline(
            long? tick, DateTimeOffset now)
        {
            if (Admitted || _failure != null) return;
            if (now < StartedUtc || (now - StartedUtc).TotalSeconds > 2.0)
                Reject(NativeResumeDecisionEvidence.UnobservedFailure(
                    "return_only_checkpoint_native501_not_observed",
                    "checkpoint_idle_observer_wait", tick, now,
                    "native501_observed"));
        }
    }
}
