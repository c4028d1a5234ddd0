/*
 * Names the star and orbit chosen for an ejector, with configuration and optional orbit state
 * hashes.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class EjectorOrbitPlanSnapshot
    {
        public string ConfigurationStateHash { get; set; }
        public int OrbitId { get; set; }
        public string? OrbitStateHash { get; set; }
        public int StarId { get; set; }
    }
}
