/*
 * One indexed terrain sample pairing the requested position with the actual one, with dry and
 * observed flags and a ground normal dot-up value that may be null.
 */
namespace Norretro.Contracts.Actions
{
    using Norretro.Contracts.Factory;

    public sealed class WalkingTerrainPoint
    {
        public bool Dry { get; set; }
        public double? GroundNormalDotUp { get; set; }
        public int Index { get; set; }
        public bool Observed { get; set; }
        public Vector3Snapshot Position { get; set; }
        public Vector3Snapshot RequestedPosition { get; set; }
    }
}
