/*
 * A position as three double-precision coordinates.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class UniversalPositionSnapshot
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
