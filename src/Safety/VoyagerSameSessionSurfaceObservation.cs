/*
 * Tracks whether two surface samples from one session can be bound, moving from a stored first
 * sample to either Bound or Rejected. Observe stores the first sample that passes the source
 * policy's blocker check, then waits for a later sample. That sample must come from a later render
 * frame, captured no more than 2 s after the first. Expire and Invalidate can still reject a Bound
 * observation. Reject keeps only the earliest rejection code, so every rejection after the first
 * changes only the state and the binding.
 */
using System;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Binds two samples from distinct render frames within 2 s. Rejected is final; Observe leaves
    /// Bound unchanged, but Expire and Invalidate can still reject it.
    /// </summary>
    public sealed class VoyagerSameSessionSurfaceObservation
    {
        /// <summary>
        /// Kept by reference, so the first sample's blocker and fingerprint are checked again on
        /// each later Observe to detect changes made to it in the meantime.
        /// </summary>
        private VoyagerSameSessionSurfaceSourceFacts _first;
        private string _firstFingerprint;

        public VoyagerSameSessionSurfaceObservationState State { get; private set; }
        public VoyagerSameSessionSurfaceSourceBinding Binding { get; private set; }
        public string Rejection { get; private set; }

        public VoyagerSameSessionSurfaceObservationState Observe(
            VoyagerSameSessionSurfaceSourceFacts sample)
        {
            // Bound and Rejected are both final for Observe; later samples are ignored and the
            // current state is returned unchanged.
            if (State == VoyagerSameSessionSurfaceObservationState.Bound ||
                State == VoyagerSameSessionSurfaceObservationState.Rejected)
                return State;
            string blocker = VoyagerSameSessionSurfaceSourcePolicy.Blocker(sample);
            if (blocker != null) return Reject(blocker);
            string fingerprint = VoyagerSameSessionSurfaceSourcePolicy.Fingerprint(sample);
            if (_first == null)
            {
                _first = sample;
                _firstFingerprint = fingerprint;
                return State = VoyagerSameSessionSurfaceObservationState.FirstSampleObserved;
            }
            // Rechecks the stored first sample, which could have changed since it was recorded; a
            // new blocker or a different fingerprint ends the observation.
            if (VoyagerSameSessionSurfaceSourcePolicy.Blocker(_first) != null ||
                VoyagerSameSessionSurfaceSourcePolicy.Fingerprint(_first) != _firstFingerprint)
                return Reject("same_session_surface_first_sample_changed");
            // Time and frame must both move forward from the first sample; an earlier capture or
            // frame is rejected rather than reordered.
            if (sample.CapturedAtUtc < _first.CapturedAtUtc ||
                sample.RenderFrame < _first.RenderFrame)
                return Reject("same_session_surface_observation_order_unproved");
            // Example: first sample at 0 s, this one at 2.5 s; 2.5 > 2, so it expires even if its
            // frame is later. A gap of exactly 2 s still passes.
            if ((sample.CapturedAtUtc - _first.CapturedAtUtc).TotalSeconds > 2)
                return Reject("same_session_surface_observation_expired");
            // A repeat of the first frame binds nothing: an identical fingerprint leaves the state
            // at FirstSampleObserved, and a changed one rejects.
            if (sample.RenderFrame == _first.RenderFrame)
            {
                if (fingerprint != _firstFingerprint)
                    return Reject("same_session_surface_same_frame_changed");
                return State;
            }
            VoyagerSameSessionSurfaceSourceBinding binding;
            string rejection;
            if (!VoyagerSameSessionSurfaceSourcePolicy.TryBind(
                _first, sample, out binding, out rejection))
                return Reject(rejection);
            Binding = binding;
            return State = VoyagerSameSessionSurfaceObservationState.Bound;
        }

        /// <summary>
        /// Applies the same 2 s limit against a wall clock, including after Bound. A clock reading
        /// before the first capture also counts as expired. With no first sample there is nothing
        /// to time, so it does nothing.
        /// </summary>
        public VoyagerSameSessionSurfaceObservationState Expire(DateTimeOffset now)
        {
            if (State == VoyagerSameSessionSurfaceObservationState.Rejected || _first == null)
                return State;
            if (now < _first.CapturedAtUtc ||
                (now - _first.CapturedAtUtc).TotalSeconds > 2)
                return Reject("same_session_surface_observation_expired");
            return State;
        }

        public VoyagerSameSessionSurfaceObservationState Invalidate(string rejection)
        {
            if (State == VoyagerSameSessionSurfaceObservationState.Rejected) return State;
            return Reject(string.IsNullOrWhiteSpace(rejection)
                ? "same_session_surface_native_observation_unproved"
                : rejection);
        }

        private VoyagerSameSessionSurfaceObservationState Reject(string rejection)
        {
            // The first rejection code wins and later codes are dropped, but each call still
            // clears Binding and forces the Rejected state.
            if (Rejection == null) Rejection = rejection;
            Binding = null;
            return State = VoyagerSameSessionSurfaceObservationState.Rejected;
        }
    }
}
