/*
 * Holds a travel budget for a route between an origin and a destination star and planet, stamped
 * with the capture tick, session and state hashes. It records distances, speeds, tick limits,
 * energy figures and warper counts, with sufficiency flags beside them. Several fields share names
 * with the limits in PreviewVoyagerRouteRequest, such as MaximumFlightGameTicks and
 * ReturnReserveGameTicks. The sufficiency flags are stored values; nothing in this type recomputes
 * them from the numbers.
 */
namespace Norretro.Contracts.Celestial
{
    using System.Collections.Generic;

    public sealed class VoyagerRouteBudgetSnapshot
    {
        public bool AutoReplenishWarper { get; set; }
        public double AvailableEnergyJoules { get; set; }
        public int AvailableWarpers { get; set; }
        /// <summary>
        /// Starts as an empty list, so blockers can be added without a null check.
        /// </summary>
        public List<VoyagerRouteBlocker> Blockers { get; set; } = new();
        public string BudgetBasis { get; set; }
        /// <summary>
        /// BudgetComputed and BudgetSufficient are separate flags, so a computed budget can still
        /// be insufficient, and both read false until set.
        /// </summary>
        public bool BudgetComputed { get; set; }
        public bool BudgetSufficient { get; set; }
        public long CapturedAtGameTick { get; set; }
        public string CatalogStateHash { get; set; }
        public double CoreBufferRequiredJoules { get; set; }
        public bool CoreBufferSufficient { get; set; }
        public double CoreCapacityJoules { get; set; }
        public double CoreEnergyJoules { get; set; }
        public double CoreGenerationLowerBoundWatts { get; set; }
        /// <summary>
        /// DestinationPlanetId is a plain int, so it reads zero when unset, whatever
        /// DestinationIsStarOnly says.
        /// </summary>
        public bool DestinationIsStarOnly { get; set; }
        public int DestinationPlanetId { get; set; }
        public int DestinationStarId { get; set; }
        public bool DestinationVisible { get; set; }
        /// <summary>
        /// Distance is held twice, in light years and in metres, and nothing here keeps the two
        /// consistent.
        /// </summary>
        public double DistanceLightYears { get; set; }
        public double DistanceMeters { get; set; }
        /// <summary>
        /// Both wall-second fields are nullable, so a missing limit stays distinct from zero.
        /// </summary>
        public int? EffectiveRoundTripWallSeconds { get; set; }
        public bool IsReturnLeg { get; set; }
        public double LandingReserveJoules { get; set; }
        public double MaxSailSpeed { get; set; }
        public double MaxWarpSpeed { get; set; }
        public double MaximumArrivalOffsetMeters { get; set; }
        public long MaximumFlightGameTicks { get; set; }
        public long MaximumJourneyGameTicks { get; set; }
        public int? MaximumRoundTripWallSeconds { get; set; }
        public long MaximumWarpGameTicksPerLeg { get; set; }
        public double MinimumCoreEnergyRatio { get; set; }
        public long MinimumFlightGameTicksAtMaximumSpeed { get; set; }
        public bool NativeWarpEntryEnergySufficient { get; set; }
        /// <summary>
        /// Warpers are counted as native and package counts alongside AvailableWarpers and
        /// RequiredWarpers, and no sum between them is enforced here.
        /// </summary>
        public int NativeWarperCount { get; set; }
        public int OriginPlanetId { get; set; }
        public int OriginStarId { get; set; }
        public double OutboundEnergyBudgetJoules { get; set; }
        public long OutboundMaximumGameTicks { get; set; }
        public int PackageWarperCount { get; set; }
        public long PlannedSurfaceWorkGameTicks { get; set; }
        public string PlayerStateHash { get; set; }
        /// <summary>
        /// Nullable, unlike the other tick fields, so it can be absent.
        /// </summary>
        public long? ProtectedRemainingJourneyGameTicks { get; set; }
        public double RequiredEnergyJoules { get; set; }
        public int RequiredWarpers { get; set; }
        public bool RequiresReturnCoreRecharge { get; set; }
        public double ReturnCoreEnergyMinimumJoules { get; set; }
        public double ReturnEnergyBudgetJoules { get; set; }
        public long ReturnReserveGameTicks { get; set; }
        public string RouteStateHash { get; set; }
        public string SessionId { get; set; }
        public bool StoredEnergySufficient { get; set; }
        public bool TechnologyAllowsWarp { get; set; }
        public int ThrusterLevel { get; set; }
        /// <summary>
        /// Warp keeping is bounded in watts, while the warp start threshold and upper bound are in
        /// joules.
        /// </summary>
        public double WarpKeepingPowerUpperBoundWatts { get; set; }
        public double WarpStartEnergyThresholdJoules { get; set; }
        public double WarpStartEnergyUpperBoundJoules { get; set; }
        public bool WarperReserveSufficient { get; set; }
        public double WithdrawalReserveJoules { get; set; }
    }
}
