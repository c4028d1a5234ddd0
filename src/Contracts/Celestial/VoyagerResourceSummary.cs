/*
 * Summarizes one resource by kind, name and item id, with amount, rate per second, vein count and
 * vein type.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class VoyagerResourceSummary
    {
        public int Amount { get; set; }
        public int ItemId { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        public double RatePerSecond { get; set; }
        public int VeinCount { get; set; }
        public int VeinType { get; set; }
    }
}
