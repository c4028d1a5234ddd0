/*
 * One leg of a walking route from Start to End, with its maximum sample spacing, minimum clearance
 * and start position allowance in metres.
 */
namespace Norretro.Contracts.Actions
{
    using Norretro.Contracts.Factory;

    public sealed class WalkingRouteSegment
    {
        public Vector3Snapshot End { get; set; }
        public double MaximumSampleSpacingMetres { get; set; }
        public double MinimumClearanceMetres { get; set; }
        public Vector3Snapshot Start { get; set; }
        public double StartPositionAllowanceMetres { get; set; }
    }
}
