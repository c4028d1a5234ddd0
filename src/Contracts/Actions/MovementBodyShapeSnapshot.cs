/*
 * One body shape, given as a radius with lower and upper centre heights.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class MovementBodyShapeSnapshot
    {
        public double LowerCentreHeight { get; set; }
        public double Radius { get; set; }
        public double UpperCentreHeight { get; set; }
    }
}
