/*
 * Gates a remote Prepare resume on a bounded series of host observations followed by one fresh
 * authorization check. Each policy instance is tied to a source game tick and a start time.
 * Observe accepts up to eight fact samples and reports Pending, Ready or Rejected.
 * TryAuthorizeResume re-validates new facts before granting resume at most once. Both paths run
 * the same Blocker checks, and the first rejection reason is latched in FirstFailure, after which
 * the instance only answers Rejected or false.
 */
using System;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety;

    /// <summary>Pure start-fact reducer for remote Prepare initialization.
    /// Host/test adapters construct the complete exact identity facts;
    /// the policy owns the limited, monotonic lifecycle.</summary>
    public sealed class NativeResumeInitializationFacts
    {
        public long CurrentGameTick { get; set; }
        public DateTimeOffset NowUtc { get; set; }
        public bool ExactSourceWorldBinding { get; set; }
        public bool NativeStateUnchanged { get; set; }
        public bool NativePaused { get; set; }
        public int? RegisteredCount { get; set; }
        public bool? ColliderRefreshPending { get; set; }
        public bool CurrentSupportOrGroundProof { get; set; }
        public bool CurrentTerrainInitializationProof { get; set; }
    }

    public sealed class NativeResumeInitializationPolicy
    {
        public const string PendingCode = "remote_resume_native_initialization_pending";
        public const int MaximumHostPumpObservations = 8;
        public const double MaximumWallSeconds = 2;
        public const int MaximumRegisteredColliders = 4096;
        /// <summary>
        /// Time of the latest accepted observation, starting at StartedUtc; Blocker refuses facts
        /// whose clock runs behind it.
        /// </summary>
        private DateTimeOffset _lastObservationUtc;
        /// <summary>
        /// Set from the most recent accepted observation only, so a later not-ready sample clears
        /// an earlier Ready.
        /// </summary>
        private bool _ready;
        public long SourceGameTick { get; }
        public DateTimeOffset StartedUtc { get; }
        public int ObservationCount { get; private set; }
        public bool ResumeAuthorized { get; private set; }
        public string? FirstFailure { get; private set; }

        public NativeResumeInitializationPolicy(long sourceGameTick, DateTimeOffset startedUtc)
        {
            // Either a negative tick or a default start time is refused here.
            if (sourceGameTick < 0 || startedUtc == default) throw new ArgumentOutOfRangeException(nameof(sourceGameTick));
            SourceGameTick = sourceGameTick;
            _lastObservationUtc = startedUtc;
            StartedUtc = startedUtc;
        }

        public NativeResumeInitializationStep Observe(NativeResumeInitializationFacts f)
        {
            if (FirstFailure is not null) return NativeResumeInitializationStep.Rejected;
            if (ResumeAuthorized) return Reject("remote_resume_initialization_resume_already_authorized");
            if (ObservationCount >= MaximumHostPumpObservations) return Reject("remote_resume_initialization_observations_exhausted");
            var blocker = Blocker(f);
            if (blocker is not null) return Reject(blocker);
            // The count grows only for samples that pass Blocker; a blocked sample ends the
            // lifecycle instead.
            ObservationCount++;
            _lastObservationUtc = f!.NowUtc;
            // Ready needs between 1 and 4096 registered colliders and a refresh known not to be
            // pending; a count of zero stays Pending.
            _ready = f.RegisteredCount is > 0 and <= MaximumRegisteredColliders &&
                f.ColliderRefreshPending == false;
            if (_ready) return NativeResumeInitializationStep.Ready;
            // The eighth accepted sample that is still not ready exhausts the budget and latches a
            // rejection.
            if (ObservationCount >= MaximumHostPumpObservations) return Reject("remote_resume_initialization_observations_exhausted");
            return NativeResumeInitializationStep.Pending;
        }

        // The safety-critical player-resume transition must use fresh exact facts at its
        // own moment, even if an earlier sample is believed ready.
        public bool TryAuthorizeResume(NativeResumeInitializationFacts freshFacts)
        {
            if (FirstFailure is not null) return false;
            if (ResumeAuthorized) { Reject("remote_resume_initialization_resume_already_authorized"); return false; }
            var blocker = Blocker(freshFacts);
            if (blocker is not null) { Reject(blocker); return false; }
            // Authorization repeats the readiness test on the fresh facts rather than relying only
            // on the earlier sample. It also needs either current support or ground proof, or
            // terrain initialization proof.
            if (!_ready || ObservationCount == 0 ||
                    freshFacts.RegisteredCount is not > 0 ||
                    freshFacts.ColliderRefreshPending != false ||
                    (!freshFacts.CurrentSupportOrGroundProof &&
                        !freshFacts.CurrentTerrainInitializationProof))
            {
                Reject("remote_resume_initialization_current_support_unproved"); return false;
            }
            // Set only here, so any later call is rejected and latches the already-authorized
            // reason.
            ResumeAuthorized = true;
            return true;
        }

        public void Cancel(string reason = "remote_resume_initialization_cancelled") =>
            Reject(string.IsNullOrWhiteSpace(reason) ? "remote_resume_initialization_cancelled" : reason);

        private NativeResumeInitializationStep Reject(string reason)
        {
            // ??= keeps the first reason; later rejections return Rejected without overwriting it.
            FirstFailure ??= reason;
            return NativeResumeInitializationStep.Rejected;
        }

        private string? Blocker(NativeResumeInitializationFacts? f)
        {
            // Checks run in a fixed order and the first failing one names the reason, so a null or
            // unbound fact set is reported as a binding problem before anything else.
            if (f is null || !f.ExactSourceWorldBinding) return "remote_resume_initialization_binding_unproved";
            if (f.CurrentGameTick != SourceGameTick) return "remote_resume_initialization_tick_changed";
            if (!f.NativeStateUnchanged) return "remote_resume_initialization_state_changed";
            if (!f.NativePaused) return "remote_resume_initialization_pause_unproved";
            if (f.RegisteredCount is null or < 0 or > MaximumRegisteredColliders)
                return "remote_resume_initialization_registered_count_unproved";
            if (f.ColliderRefreshPending is null) return "remote_resume_initialization_collider_refresh_unproved";
            // NowUtc must be set and must not move backwards relative to the start or to the
            // previous accepted sample.
            if (f.NowUtc == default || f.NowUtc < StartedUtc || f.NowUtc < _lastObservationUtc)
                return "remote_resume_initialization_clock_unproved";
            // Elapsed time must stay under two seconds: from start time T, a sample at T+1.9 s
            // passes and one at T+2.0 s is exhausted.
            return (f.NowUtc - StartedUtc).TotalSeconds < MaximumWallSeconds ? null :
                "remote_resume_initialization_wall_exhausted";
        }
    }
