/*
 * Reports one node's structure points alongside the structure and cell points ordered for it.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class DysonNodeProgressSnapshot
    {
        public int NodeId { get; set; }
        public int OrderedCellPoints { get; set; }
        public int OrderedStructurePoints { get; set; }
        public int StructurePoints { get; set; }
    }
}
