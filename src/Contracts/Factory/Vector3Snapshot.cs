/*
 * Mutable three-float point or direction with no behavior of its own.
 */
namespace Norretro.Contracts.Factory
{
    public sealed class Vector3Snapshot
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
