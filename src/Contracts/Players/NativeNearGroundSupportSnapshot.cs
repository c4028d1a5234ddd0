/*
 * One near-ground support candidate as read from physics. Almost every member is nullable, so each
 * can stay unset on its own, while CastLayerMask and Layer are plain ints that read zero when
 * unassigned.
 */
namespace Norretro.Contracts.Players
{
    public sealed class NativeNearGroundSupportSnapshot
    {
        public bool? ActiveInHierarchy { get; set; }
        public bool? ActualGroundSphereHit { get; set; }
        public bool? AllFootHitsCurrentSupportOrTerrain { get; set; }
        public bool? CastAttempted { get; set; }
        public float? CastDistance { get; set; }
        public bool? CastHit { get; set; }
        public int CastLayerMask { get; set; }
        public bool? ColliderChain { get; set; }
        public bool? CurrentPoolReference { get; set; }
        public bool? Enabled { get; set; }
        public bool? FootOverlapComplete { get; set; }
        public int? FootOverlapCount { get; set; }
        public bool? IsTrigger { get; set; }
        public int Layer { get; set; }
        public bool? LiveObject { get; set; }
        public bool? NativeLiveFlag { get; set; }
        public float? NormalDotUp { get; set; }
        /// <summary>
        /// OwnerType, Shape and State are not initialized and stay null until assigned, even though
        /// they are typed as non-nullable.
        /// </summary>
        public string OwnerType { get; set; }
        public bool? SameDefaultPhysicsScene { get; set; }
        public string Shape { get; set; }
        public string State { get; set; }
    }
}
