/*
 * Settable description of one station: its entity id, kind flags, vessel delivery setting, working
 * drone and vessel counts, and a configuration hash string that callers compare.
 */
namespace Norretro.Contracts.Logistics
{
    public sealed class LogisticsStationSnapshot
    {
        public string ConfigurationStateHash { get; set; }
        public int EntityId { get; set; }
        public bool IsCollector { get; set; }
        public bool IsInterstellar { get; set; }
        public bool IsVeinCollector { get; set; }
        public int VesselDeliverySetting { get; set; }
        public int WorkingDroneCount { get; set; }
        public int WorkingVesselCount { get; set; }
    }
}
