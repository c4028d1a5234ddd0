/*
 * Lists one Dyson layer's frames, nodes and shells; each list starts empty, so an unfilled
 * snapshot has empty rather than null lists.
 */
namespace Norretro.Contracts.Celestial
{
    using System.Collections.Generic;

    public sealed class DysonLayerSnapshot
    {
        public List<DysonFrameProgressSnapshot> Frames { get; set; } = new();
        public int LayerId { get; set; }
        public List<DysonNodeProgressSnapshot> Nodes { get; set; } = new();
        public List<DysonShellProgressSnapshot> Shells { get; set; } = new();
    }
}
