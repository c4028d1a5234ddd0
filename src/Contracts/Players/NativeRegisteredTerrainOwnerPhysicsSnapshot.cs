/*
 * Physics facts for one registered terrain owner: load and match flags, an ocean and a sphere
 * collider described with the foot-hit type, the sphere's center and radius, and an optional
 * nested terrain reading. Almost every flag is nullable, so each can stay unset on its own.
 */
namespace Norretro.Contracts.Players
{
    using Norretro.Contracts.Factory;

    public sealed class NativeRegisteredTerrainOwnerPhysicsSnapshot
    {
        public int? ExpectedOceanLayerAfterUniverse { get; set; }
        public bool? ExpectedOceanTriggerAfterUniverse { get; set; }
        public bool? FactoryLoading { get; set; }
        public bool? IsCurrentPlanet { get; set; }
        public bool? IsSolid { get; set; }
        public bool? Loaded { get; set; }
        public bool? Loading { get; set; }
        public NativeTerrainFootHitPhysicsSnapshot? Ocean { get; set; }
        public bool? OceanPresent { get; set; }
        public bool? PlanetMeshArrayMatches { get; set; }
        public bool? PoseMatchesNativeAfterUniverse { get; set; }
        public bool? SameLocalStar { get; set; }
        public bool? SimulatorMatchesPlanet { get; set; }
        public int SimulatorOrdinal { get; set; }
        public bool? SlotMatchesPlanet { get; set; }
        /// <summary>
        /// Sphere and SphereCenter are typed non-nullable, yet they are not initialized, so they
        /// stay null until assigned.
        /// </summary>
        public NativeTerrainFootHitPhysicsSnapshot Sphere { get; set; }
        public Vector3Snapshot SphereCenter { get; set; }
        public bool? SphereFootClearAfterUniverse { get; set; }
        public float? SphereRadius { get; set; }
        public string State { get; set; }
        /// <summary>
        /// Nested terrain reading of the type whose RegisteredTerrainOwners list holds this class,
        /// so the two can form a chain.
        /// </summary>
        public NativePlanetTerrainPhysicsSnapshot? Terrain { get; set; }
    }
}
