/*
 * Ground-contact reading: nullable results of a sphere check and a sphere cast, the game tick of
 * capture, and string stage, reason and state labels. HitCollider uses the memberless collider
 * class, so it can only show whether a collider was hit.
 */
namespace Norretro.Contracts.Players
{
    public sealed class NativePlayerGroundContactSnapshot
    {
        public bool? AutoSyncTransforms { get; set; }
        public string CaptureStage { get; set; }
        public long CapturedAtGameTick { get; set; }
        public bool? CheckSphereHit { get; set; }
        public float? GroundDistance { get; set; }
        public NativePlayerGroundColliderSnapshot? HitCollider { get; set; }
        public bool? QueriesHitTriggers { get; set; }
        public string ReasonCode { get; set; }
        public bool? SphereCastAttempted { get; set; }
        public bool? SphereCastHit { get; set; }
        public string State { get; set; }
    }
}
