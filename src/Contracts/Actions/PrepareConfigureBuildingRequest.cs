/*
 * Requests configuration of one entity on a planet, chosen by Mode. It has fields for recipe,
 * tech, filter item, ejector orbit, Dyson structure and storage, plus station slots, limits,
 * logic, charge power and vessel delivery threshold. Only the expected hashes, the swarm orbit and
 * the storage operation are declared nullable. Mode, the logic strings and DysonStructure have no
 * initializer either, so they also start as null.
 */
namespace Norretro.Contracts.Actions
{
    using Norretro.Contracts.Celestial;

    public sealed class PrepareConfigureBuildingRequest
    {
        public DysonStructureRequest DysonStructure { get; set; }
        public object? DysonSwarmOrbit { get; set; }
        public int EjectorOrbitId { get; set; }
        public int EntityId { get; set; }
        public string? ExpectedFactoryStateHash { get; set; }
        public string? ExpectedStationConfigurationStateHash { get; set; }
        public int FilterItemId { get; set; }
        public string Mode { get; set; }
        public int PlanetId { get; set; }
        public int RecipeId { get; set; }
        public int StateHashVersion { get; set; }
        public int StationBeltSlotIndex { get; set; }
        public int StationBeltStorageIndex { get; set; }
        public int StationItemId { get; set; }
        public string StationLocalLogic { get; set; }
        public long StationMaximumChargePowerWatts { get; set; }
        public int StationMaximumCount { get; set; }
        public string StationRemoteLogic { get; set; }
        public int StationStorageIndex { get; set; }
        public int StationVesselDeliveryMinimumPercent { get; set; }
        public int StorageBannedGridCount { get; set; }
        public string? StorageOperation { get; set; }
        public int TechId { get; set; }
    }
}
