/*
 * Plans inserting Count units of one item, with its inc, onto a belt path of a given length, using
 * the listed belts and a native operation.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;

    public sealed class BeltCargoInsertionPlanSnapshot
    {
        public List<int> BeltObjectIds { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Nullable, unlike the bool of the same name in the reversal plan, so an unset value stays
        /// distinct from false.
        /// </summary>
        public bool? EmptyIndependentPath { get; set; }
        public int EvidenceVersion { get; set; }
        public int Inc { get; set; }
        public int ItemId { get; set; }
        public string NativeOperation { get; set; }
        public int PathId { get; set; }
        public int PathLengthCells { get; set; }
        public int SelectedObjectId { get; set; }
    }
}
