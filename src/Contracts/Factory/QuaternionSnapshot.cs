/*
 * The four float components W, X, Y and Z of a quaternion.
 */
namespace Norretro.Contracts.Factory
{
    public sealed class QuaternionSnapshot
    {
        public float W { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
