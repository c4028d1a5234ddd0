/*
 * Reports one ejector's state at a star: component id, sail item and current orbit. It also holds
 * flags for automatic orbit selection, boost, swarm availability, native binding and orbit
 * coverage, plus an optional orbit list and configuration hash.
 */
namespace Norretro.Contracts.Factory
{
    using System.Collections.Generic;

    public sealed class EjectorStateSnapshot
    {
        public bool AutomaticOrbitSelection { get; set; }
        public bool BoostEnabled { get; set; }
        public string? ConfigurationStateHash { get; set; }
        public int EjectorComponentId { get; set; }
        public bool NativeBindingVerified { get; set; }
        public bool OrbitCoverageComplete { get; set; }
        public int OrbitId { get; set; }
        public List<SwarmOrbitSnapshot>? Orbits { get; set; }
        public int SailItemId { get; set; }
        public int StarId { get; set; }
        public bool SwarmAvailable { get; set; }
    }
}
