/*
 * One collider seen by a foot hit, with flags for which surface or ocean it belongs to, match
 * counts, optional unique indices and its world pose. The terrain readings also use this type for
 * surface colliders and for an owner's ocean and sphere, so its fields must suit all of those
 * uses.
 */
namespace Norretro.Contracts.Players
{
    using Norretro.Contracts.Factory;

    public sealed class NativeTerrainFootHitPhysicsSnapshot
    {
        public bool? ActiveInHierarchy { get; set; }
        public int CurrentSurfaceUnityMatchCount { get; set; }
        public bool? Enabled { get; set; }
        public bool? IsCurrentSurface { get; set; }
        public bool? IsOtherRegisteredSurface { get; set; }
        public bool? IsTrigger { get; set; }
        public int Layer { get; set; }
        public int RegisteredSurfaceReferenceMatchCount { get; set; }
        public bool? SameCurrentOcean { get; set; }
        public bool? SameCurrentOceanUnity { get; set; }
        public bool? SameDefaultPhysicsScene { get; set; }
        public bool? SharedMeshPresent { get; set; }
        public string State { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// The three unique indices are nullable, so an absent or ambiguous match is left unset
        /// rather than set to zero.
        /// </summary>
        public int? UniqueRegisteredSimulatorOrdinal { get; set; }
        public int? UniqueRegisteredSurfaceIndex { get; set; }
        public int? UniqueSurfaceIndex { get; set; }
        public bool? UnknownOwner { get; set; }
        /// <summary>
        /// The pose members are not initialized and stay null until assigned.
        /// </summary>
        public Vector3Snapshot WorldLossyScale { get; set; }
        public Vector3Snapshot WorldPosition { get; set; }
        public QuaternionSnapshot WorldRotation { get; set; }
    }
}
