/*
 * Gates a native resume after a load on repeated host snapshots, all tied to the source game tick.
 * Observe must be called first, up to 8 times, within 2 seconds of the start time; each call
 * checks the snapshot for blockers and reports Ready once at least one collider is registered and
 * no collider refresh is pending. TryAuthorizeResume then checks a fresh snapshot once more, also
 * needs support/ground or terrain proof, and grants authorization only once. The first failure
 * reason is kept, and every later call is rejected.
 */
using System;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Exact host input for the bounded native post-load handoff.</summary>
    public sealed class NativeResumeInitializationFacts
    {
        public bool ExactSourceWorldBinding { get; set; }
        public bool NativeStateUnchanged { get; set; }
        public bool NativePaused { get; set; }
        public long CurrentGameTick { get; set; }
        public DateTimeOffset NowUtc { get; set; }
        public int? RegisteredCount { get; set; }
        public bool? ColliderRefreshPending { get; set; }
        public bool CurrentSupportOrGroundProof { get; set; }
        public bool CurrentTerrainInitializationProof { get; set; }
    }

    /// <summary>
    /// Bounds a native load continuation on exact post-load facts, observed
    /// a limited number of times within a limited wall-clock window.
    /// </summary>
    public sealed class NativeResumeInitializationPolicy
    {
        public const string PendingCode = "remote_resume_native_initialization_pending";
        /// <summary>
        /// The same cap is checked before counting an observation and again after it, so the 8th
        /// observation that is still not ready is rejected at once.
        /// </summary>
        public const int MaximumHostPumpObservations = 8;
        public const double MaximumWallSeconds = 2;          // fail closed at exactly 2 s
        public const int MaximumRegisteredColliders = 4096;

        private DateTimeOffset _lastObservationUtc;
        /// <summary>
        /// Reflects only the most recent Observe; a later pending observation clears it again.
        /// </summary>
        private bool _ready;

        public long SourceGameTick { get; }
        public DateTimeOffset StartedUtc { get; }
        public int ObservationCount { get; private set; }
        public bool ResumeAuthorized { get; private set; }
        public string FirstFailure { get; private set; }

        public NativeResumeInitializationPolicy(long sourceGameTick, DateTimeOffset startedUtc)
        {
            // Throws for a negative tick or a default start time.
            if (sourceGameTick < 0 || startedUtc == default)
                throw new ArgumentOutOfRangeException(nameof(sourceGameTick));
            SourceGameTick = sourceGameTick;
            // Starting the last-observation time at the start time makes the first observation's
            // clock check the same as the start check.
            _lastObservationUtc = StartedUtc = startedUtc;
        }

        public NativeResumeInitializationStep Observe(NativeResumeInitializationFacts f)
        {
            // After any failure, Observe returns Rejected without recording a new reason.
            if (FirstFailure != null) return NativeResumeInitializationStep.Rejected;
            if (ResumeAuthorized)
                return Reject("remote_resume_initialization_resume_already_authorized");
            if (ObservationCount >= MaximumHostPumpObservations)
                return Reject("remote_resume_initialization_observations_exhausted");
            var blocker = Blocker(f);
            if (blocker != null) return Reject(blocker);

            ObservationCount++;
            _lastObservationUtc = f.NowUtc;
            // The blocker check has already proved RegisteredCount is not null, so this is a plain
            // positive test.
            _ready = f.RegisteredCount > 0 &&
                     f.ColliderRefreshPending == false;
            if (_ready) return NativeResumeInitializationStep.Ready;
            if (ObservationCount >= MaximumHostPumpObservations)
                return Reject("remote_resume_initialization_observations_exhausted");
            return NativeResumeInitializationStep.Pending;
        }

        /// <summary>Revalidates a fresh exact fact immediately before Prepare/Tick.</summary>
        public bool TryAuthorizeResume(NativeResumeInitializationFacts freshFacts)
        {
            if (FirstFailure != null) return false;
            if (ResumeAuthorized)
            {
                Reject("remote_resume_initialization_resume_already_authorized");
                return false;
            }
            // The fresh facts go through the same tick, clock and wall checks, but
            // _lastObservationUtc is not moved forward here.
            var blocker = Blocker(freshFacts);
            if (blocker != null)
            {
                Reject(blocker);
                return false;
            }
            // Observe never checks support or terrain proof, so it is needed only here. The ready,
            // collider and refresh checks repeat so a state that changed since the last
            // observation is caught.
            if (!_ready || ObservationCount == 0 || freshFacts.RegisteredCount <= 0 ||
                freshFacts.ColliderRefreshPending != false ||
                (!freshFacts.CurrentSupportOrGroundProof &&
                 !freshFacts.CurrentTerrainInitializationProof))
            {
                Reject("remote_resume_initialization_current_support_unproved");
                return false;
            }
            // A second call now fails through the already-authorized branch and records that as
            // the first failure.
            ResumeAuthorized = true;
            return true;
        }

        public void Cancel(string reason = "remote_resume_initialization_cancelled")
        {
            // A null or blank reason becomes the default cancel code, so FirstFailure is never
            // blank after a cancel.
            Reject(string.IsNullOrWhiteSpace(reason)
                ? "remote_resume_initialization_cancelled" : reason);
        }

        private NativeResumeInitializationStep Reject(string reason)
        {
            // Only the first reason is kept; later rejections still return Rejected.
            if (FirstFailure == null) FirstFailure = reason;
            return NativeResumeInitializationStep.Rejected;
        }

        private string Blocker(NativeResumeInitializationFacts f)
        {
            // Checks run in a fixed order and the first that fails names the reason. A null facts
            // object is reported as a binding failure.
            if (f == null || !f.ExactSourceWorldBinding)
                return "remote_resume_initialization_binding_unproved";
            if (f.CurrentGameTick != SourceGameTick)
                return "remote_resume_initialization_tick_changed";
            if (!f.NativeStateUnchanged)
                return "remote_resume_initialization_state_changed";
            if (!f.NativePaused)
                return "remote_resume_initialization_pause_unproved";
            if (f.RegisteredCount == null || f.RegisteredCount < 0 ||
                f.RegisteredCount > MaximumRegisteredColliders)
                return "remote_resume_initialization_registered_count_unproved";
            if (f.ColliderRefreshPending == null)
                return "remote_resume_initialization_collider_refresh_unproved";
            // The clock may not go back before the start time or before the last accepted
            // observation.
            if (f.NowUtc == default || f.NowUtc < StartedUtc || f.NowUtc < _lastObservationUtc)
                return "remote_resume_initialization_clock_unproved";
            // Example: 1.999 s after the start passes, but exactly 2.0 s is already outside the
            // window.
            if ((f.NowUtc - StartedUtc).TotalSeconds >= MaximumWallSeconds)
                return "remote_resume_initialization_wall_exhausted";
            return null;
        }
    }
}
