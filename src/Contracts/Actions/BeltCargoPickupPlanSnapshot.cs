/*
 * Plans picking cargo off one belt path: the belt and inserter object ids involved, the items with
 * counts and inc expected back, and the native operation to call.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;

    public sealed class BeltCargoPickupPlanSnapshot
    {
        public List<int> BeltObjectIds { get; set; }
        public int EvidenceVersion { get; set; }
        public List<int> InserterObjectIds { get; set; }
        public List<ProductionReturnItem> Items { get; set; }
        public string NativeOperation { get; set; }
        public int PathId { get; set; }
        public int SelectedObjectId { get; set; }
    }
}
