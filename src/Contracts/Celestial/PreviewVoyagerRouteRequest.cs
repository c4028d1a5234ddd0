/*
 * Requests a route preview from one planet to a destination star or planet. It takes optional
 * expected catalog and player hashes and limits on flight ticks, warp ticks per leg, round-trip
 * seconds and arrival offset. It also sets a minimum core energy ratio, an extra warper reserve,
 * and planned surface work and return reserve ticks.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class PreviewVoyagerRouteRequest
    {
        public int DestinationPlanetId { get; set; }
        public int DestinationStarId { get; set; }
        public string? ExpectedCatalogStateHash { get; set; }
        public string? ExpectedPlayerStateHash { get; set; }
        public int ExtraWarperReserve { get; set; }
        public string? JourneyId { get; set; }
        public double MaximumArrivalOffsetMeters { get; set; }
        public long MaximumFlightGameTicks { get; set; }
        public int? MaximumRoundTripWallSeconds { get; set; }
        public long MaximumWarpGameTicksPerLeg { get; set; }
        public double MinimumCoreEnergyRatio { get; set; }
        public int PlanetId { get; set; }
        public long PlannedSurfaceWorkGameTicks { get; set; }
        public long ReturnReserveGameTicks { get; set; }
        public int StateHashVersion { get; set; }
    }
}
