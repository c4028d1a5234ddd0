/*
 * Reports one frame's id with its two structure point counts, A and B.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class DysonFrameProgressSnapshot
    {
        public int FrameId { get; set; }
        public int StructurePointsA { get; set; }
        public int StructurePointsB { get; set; }
    }
}
