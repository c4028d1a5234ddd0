/*
 * One buffer of an entity by role and item, with a count in a named unit, units per item, and inc.
 */
namespace Norretro.Contracts.Factory
{
    public sealed class FactoryBufferSnapshot
    {
        public int Count { get; set; }
        public string CountUnit { get; set; }
        public int Inc { get; set; }
        public int ItemId { get; set; }
        public string Role { get; set; }
        public int UnitsPerItem { get; set; }
    }
}
