/*
 * Captures the native objects and state behind a same-session surface recovery source, and later
 * decides whether a fresh capture still describes that source.
 * VoyagerSameSessionSurfaceSourceFacts is the mutable capture. The binding's internal constructor
 * keeps its object references, the fingerprint, capture time, render frame, action id, game tick
 * and target. MatchesFresh checks a newer capture in this order: the policy's blocker, reference
 * identity of each native object, freshness, then an equal recomputed fingerprint. The binding
 * never grants resume and never reports a changed original outcome.
 */
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;
using Norretro.Contracts.Players;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Holds one capture; native objects are typed as object and compared by reference in
    /// MatchesFresh.
    /// </summary>
    public sealed class VoyagerSameSessionSurfaceSourceFacts
    {
        public object World { get; set; }
        public object Player { get; set; }
        public object Controller { get; set; }
        public object Rigidbody { get; set; }
        public object Factory { get; set; }
        public object NativeSceneBinding { get; set; }
        public object NativeTransformBinding { get; set; }
        public object JourneyStore { get; set; }
        public object OriginalActionRecord { get; set; }
        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        public string JourneyId { get; set; } = string.Empty;
        public string ExpectedJourneyId { get; set; } = string.Empty;
        public string JourneySnapshotFingerprint { get; set; } = string.Empty;
        public string DurableEvidenceFingerprint { get; set; } = string.Empty;
        public System.DateTimeOffset OriginalJourneyIssuedAtUtc { get; set; }
        public System.DateTimeOffset OriginalJourneyDeadlineUtc { get; set; }
        public System.DateTimeOffset? ProposedRecoveryDeadlineUtc { get; set; }
        public SessionState Session { get; set; }
        public ActionResultSnapshot OriginalMove { get; set; }
        public PlayerStateSnapshot PlayerState { get; set; }
        public Vector3Snapshot RigidbodyVelocity { get; set; }
        public Vector3Snapshot RigidbodyAngularVelocity { get; set; }
        public Vector3Snapshot Target { get; set; }
        public VoyagerSurfaceRecoveryFacts Funding { get; set; }
        public bool? NativePaused { get; set; }
        public bool ExactNativeReferencesProved { get; set; }
        public bool SceneAndColliderOwnershipProved { get; set; }
        public bool NativeTransformStillMatches { get; set; }
        public bool DurableEvidenceVerified { get; set; }
        public bool CurrentTerrainSupportProved { get; set; }
        public bool DryLandingPatchProved { get; set; }
        public bool NoOtherActiveActions { get; set; }
        public bool NativeInputIdle { get; set; }
        public int RenderFrame { get; set; }
        public System.DateTimeOffset CapturedAtUtc { get; set; }
    }

    public sealed class VoyagerSameSessionSurfaceSourceBinding
    {
        readonly object _world;
        readonly object _player;
        readonly object _controller;
        readonly object _rigidbody;
        readonly object _factory;
        readonly object _scene;
        readonly object _transform;
        readonly object _journey;
        readonly object _originalAction;
        readonly string _fingerprint;
        readonly System.DateTimeOffset _lastCapture;
        readonly int _lastFrame;
        readonly Vector3Snapshot _target;

        /// <summary>
        /// OriginalMove and Session must be set and Session.GameTick must hold a value, since the
        /// constructor reads them directly. The fingerprint is supplied by the caller, not computed
        /// here.
        /// </summary>
        internal VoyagerSameSessionSurfaceSourceBinding(
            VoyagerSameSessionSurfaceSourceFacts f, string fingerprint)
        {
            _world = f.World;
            _player = f.Player;
            _controller = f.Controller;
            _rigidbody = f.Rigidbody;
            _factory = f.Factory;
            _scene = f.NativeSceneBinding;
            _transform = f.NativeTransformBinding;
            _journey = f.JourneyStore;
            _originalAction = f.OriginalActionRecord;
            _fingerprint = fingerprint;
            _lastCapture = f.CapturedAtUtc;
            _lastFrame = f.RenderFrame;
            OriginalActionId = f.OriginalMove.ActionId;
            SourceGameTick = f.Session.GameTick.Value;
            // The target passes through CopyTarget at capture and again on each read of the Target
            // property.
            _target = VoyagerSurfaceRecoveryPolicy.CopyTarget(f.Target);
        }

        public string OriginalActionId { get; }
        public long SourceGameTick { get; }
        public Vector3Snapshot Target => VoyagerSurfaceRecoveryPolicy.CopyTarget(_target);
        public string Fingerprint => _fingerprint;
        /// <summary>
        /// Both flags are constant false for every binding.
        /// </summary>
        public bool GrantsResume => false;
        public bool OriginalOutcomeChanged => false;

        public bool MatchesFresh(VoyagerSameSessionSurfaceSourceFacts current, out string rejection)
        {
            // Policy blockers are checked first, and their code becomes the rejection; a null
            // blocker turns into an empty string, which lets the checks continue.
            rejection = VoyagerSameSessionSurfaceSourcePolicy.Blocker(current) ?? string.Empty;
            if (rejection.Length != 0)
                return false;
            // The fields are typed as object, so != is reference identity: a rebuilt native object
            // rejects even if its values are equal.
            if (_world != current.World || _player != current.Player || _controller != current.Controller
                || _rigidbody != current.Rigidbody || _factory != current.Factory || _scene != current.NativeSceneBinding
                || _transform != current.NativeTransformBinding || _journey != current.JourneyStore
                || _originalAction != current.OriginalActionRecord)
            {
                rejection = "same_session_surface_native_reference_changed";
                return false;
            }
            // The fresh capture must not be older in frame or time and must be at most 2 s newer,
            // so 1.5 s passes and 2.5 s is rejected.
            if (current.RenderFrame < _lastFrame || current.CapturedAtUtc < _lastCapture
                || (current.CapturedAtUtc - _lastCapture).TotalSeconds > 2)
            {
                rejection = "same_session_surface_capture_expired";
                return false;
            }
            // Last, the recomputed fingerprint must equal the bound one by ordinal string
            // equality.
            if (VoyagerSameSessionSurfaceSourcePolicy.Fingerprint(current) != _fingerprint)
            {
                rejection = "same_session_surface_bound_state_changed";
                return false;
            }
            return true;
        }
    }
}
