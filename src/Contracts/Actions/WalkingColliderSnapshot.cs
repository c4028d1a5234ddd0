/*
 * One collider for walking geometry, given by shape name, centre, extents, radius and rotation.
 */
namespace Norretro.Contracts.Actions
{
    using Norretro.Contracts.Factory;

    public sealed class WalkingColliderSnapshot
    {
        public Vector3Snapshot Centre { get; set; }
        public Vector3Snapshot Extents { get; set; }
        public double Radius { get; set; }
        public QuaternionSnapshot Rotation { get; set; }
        public string Shape { get; set; }
    }
}
