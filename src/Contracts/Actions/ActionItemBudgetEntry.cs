/*
 * Holds one item's count and direction within an action's item budget.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class ActionItemBudgetEntry
    {
        public int Count { get; set; }
        public string Direction { get; set; }
        public int ItemId { get; set; }
    }
}
