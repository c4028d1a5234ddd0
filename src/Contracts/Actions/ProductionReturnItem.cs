/*
 * One item id with its count and inc, as listed in reset returns and belt pickups.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class ProductionReturnItem
    {
        public int Count { get; set; }
        public int Inc { get; set; }
        public int ItemId { get; set; }
    }
}
