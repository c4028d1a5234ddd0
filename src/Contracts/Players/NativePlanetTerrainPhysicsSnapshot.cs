/*
 * Terrain physics reading for the player's feet: root and body transforms, counts of foot hits
 * against current and registered surfaces, and lists of per-hit and per-owner details. The
 * structure nests. Each registered owner may carry its own NativePlanetTerrainPhysicsSnapshot in
 * its Terrain member, and Complete, Truncated and the nullable completeness flags sit beside the
 * lists rather than being derived from them.
 */
namespace Norretro.Contracts.Players
{
    using System.Collections.Generic;
    using Norretro.Contracts.Factory;

    public sealed class NativePlanetTerrainPhysicsSnapshot
    {
        public int BodyLayer { get; set; }
        public Vector3Snapshot BodyWorldLossyScale { get; set; }
        public Vector3Snapshot BodyWorldPosition { get; set; }
        public QuaternionSnapshot BodyWorldRotation { get; set; }
        public bool Complete { get; set; }
        public int FootCurrentSurfaceHitCount { get; set; }
        public bool? FootHitDetailsComplete { get; set; }
        /// <summary>
        /// FootHits and SurfaceColliders share one element type, so a hit and a collider carry the
        /// same fields. Neither list is initialized, and both stay null until assigned.
        /// </summary>
        public List<NativeTerrainFootHitPhysicsSnapshot> FootHits { get; set; }
        public bool? FootOverlapComplete { get; set; }
        public int? FootOverlapCount { get; set; }
        public bool? FootOverlapsCurrentOrRegisteredSurfaceOnly { get; set; }
        public bool? FootOverlapsOwnedSurfaceOnly { get; set; }
        public int FootRegisteredSurfaceHitCount { get; set; }
        public bool? GuideComplete { get; set; }
        public bool? NativeGroundSphereHit { get; set; }
        public int? RegisteredSimulatorCount { get; set; }
        /// <summary>
        /// Each owner entry can point back to this class through its Terrain member, so anyone
        /// walking the tree must stop at null or at a depth of their own choosing.
        /// </summary>
        public List<NativeRegisteredTerrainOwnerPhysicsSnapshot> RegisteredTerrainOwners { get; set; }
        public bool? RegisteredTerrainOwnersComplete { get; set; }
        public bool? RootHasParent { get; set; }
        public int RootLayer { get; set; }
        public Vector3Snapshot? RootLocalPosition { get; set; }
        public QuaternionSnapshot? RootLocalRotation { get; set; }
        public Vector3Snapshot? RootLocalScale { get; set; }
        /// <summary>
        /// The matrix is a flat list of floats; nothing here checks its length or element order.
        /// </summary>
        public List<float> RootLocalToWorldMatrix { get; set; }
        public Vector3Snapshot? RootWorldLossyScale { get; set; }
        public Vector3Snapshot? RootWorldPosition { get; set; }
        public QuaternionSnapshot? RootWorldRotation { get; set; }
        public string State { get; set; }
        public List<NativeTerrainFootHitPhysicsSnapshot> SurfaceColliders { get; set; }
        public bool Truncated { get; set; }
    }
}
