/*
 * Describes one belt path: its belts, input paths and output path, length in cells, whether it is
 * closed, and its cargo stack and item counts.
 */
namespace Norretro.Contracts.Factory
{
    using System.Collections.Generic;

    public sealed class MaterialCargoPathSnapshot
    {
        public List<int> BeltObjectIds { get; set; }
        public int CargoStackCount { get; set; }
        public List<int> InputPathIds { get; set; }
        public int ItemCount { get; set; }
        /// <summary>
        /// Typed as a list of objects, so the element shape is not fixed here.
        /// </summary>
        public List<object> Items { get; set; }
        public int OutputPathId { get; set; }
        public bool PathClosed { get; set; }
        public int PathId { get; set; }
        public int PathLengthCells { get; set; }
    }
}
