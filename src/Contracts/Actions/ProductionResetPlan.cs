/*
 * Plans resetting one production entity away from its original recipe, with the items to return,
 * the dedicated empty package slots needed, and the native operation to use.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;

    public sealed class ProductionResetPlan
    {
        public int BuildingItemId { get; set; }
        public int DedicatedEmptyPackageSlots { get; set; }
        public int EntityId { get; set; }
        public int EvidenceVersion { get; set; }
        public string Kind { get; set; }
        public string NativeOperation { get; set; }
        public int OriginalRecipeId { get; set; }
        public List<ProductionReturnItem> Returns { get; set; }
    }
}
