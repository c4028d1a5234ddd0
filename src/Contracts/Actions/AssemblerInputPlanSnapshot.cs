/*
 * Describes a planned input of Count units of one item into an entity running a recipe, with the
 * input count seen beforehand and the native operation to call.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class AssemblerInputPlanSnapshot
    {
        public int BeforeInputCount { get; set; }
        public int BuildingItemId { get; set; }
        public int Count { get; set; }
        public int EntityId { get; set; }
        public int EvidenceVersion { get; set; }
        public int ItemId { get; set; }
        public string NativeOperation { get; set; }
        public int RecipeId { get; set; }
    }
}
