/*
 * Plans reversing one belt path, listing its belts and piler layer objects with the path length
 * and whether the path is empty and independent.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;

    public sealed class BeltPathReversalPlanSnapshot
    {
        public List<int> BeltObjectIds { get; set; }
        public bool EmptyIndependentPath { get; set; }
        public int EvidenceVersion { get; set; }
        public string NativeOperation { get; set; }
        public int PathId { get; set; }
        public int PathLengthCells { get; set; }
        public List<int> PilerLayerObjectIds { get; set; }
        public int PilerObjectId { get; set; }
        public int SelectedObjectId { get; set; }
        /// <summary>
        /// Declared nullable, unlike the other id lists in this plan.
        /// </summary>
        public List<int>? SorterObjectIds { get; set; }
    }
}
