/*
 * Plain settable record of one orbit: its id, enabled flag, radius, optional rotation and a state
 * hash string.
 */
namespace Norretro.Contracts.Factory
{
    public sealed class SwarmOrbitSnapshot
    {
        public bool Enabled { get; set; }
        public int OrbitId { get; set; }
        public float Radius { get; set; }
        public QuaternionSnapshot? Rotation { get; set; }
        public string StateHash { get; set; }
    }
}
