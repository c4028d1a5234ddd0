/*
 * Carries one captured snapshot of the inputs a route budget needs: session and state hashes,
 * origin and destination ids with the destination's kind, and the player's readiness flags. It
 * also holds speeds and energy stores, warper counts, and the locked limits of a verified return
 * journey. It is a plain mutable holder with no logic of its own.
 */
namespace Norretro.Bridge.Core.Safety
{
public sealed class VoyagerRouteBudgetInput
{
    /// <summary>
    /// String properties start empty rather than null, so a new instance holds no null strings.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
    public string NativeVersion { get; set; } = string.Empty;
    public string PlayerStateHash { get; set; } = string.Empty;
    public string CatalogStateHash { get; set; } = string.Empty;
    public int OriginPlanetId { get; set; }
    public int OriginStarId { get; set; }
    public int DestinationPlanetId { get; set; }
    public int DestinationStarId { get; set; }
    public long CapturedAtGameTick { get; set; }
    public bool DestinationVisible { get; set; }
    public bool DestinationIsGasGiant { get; set; }
    public bool DestinationIsStarOnly { get; set; }
    public double DistanceMeters { get; set; }
    public bool IsAlive { get; set; }
    public bool IsGrounded { get; set; }
    public bool ControllerEnabled { get; set; }
    public bool PlayerOrderIdle { get; set; }
    public bool BuildUiIdle { get; set; }
    public bool NativeGuideRunning { get; set; }
    public int ThrusterLevel { get; set; }
    public double MaxSailSpeed { get; set; }
    public double MaxWarpSpeed { get; set; }
    public double CoreEnergyJoules { get; set; }
    public double CoreCapacityJoules { get; set; }
    public double ReactorEnergyJoules { get; set; }
    public double FuelStorageEnergyJoules { get; set; }
    public double CoreGenerationLowerBoundWatts { get; set; }
    public double WarpKeepingPowerPerSpeed { get; set; }
    public double WarpStartPowerPerSpeed { get; set; }
    public double EnergyConsumptionCoefficient { get; set; }
    public double ThrustPowerPerAcceleration { get; set; }
    public int NativeWarperCount { get; set; }
    public int PackageWarperCount { get; set; }
    public bool AutoReplenishWarper { get; set; }
    public bool ReturnJourneyVerified { get; set; }
    public string ReturnJourneyId { get; set; } = string.Empty;
    public long ReturnLegMaximumGameTicks { get; set; }
    public long RemainingJourneyGameTicks { get; set; }
    /// <summary>
    /// This is the only nullable member, so an unset value stays distinct from zero, which every
    /// other number defaults to.
    /// </summary>
    public long? ProtectedRemainingJourneyGameTicks { get; set; }
    public double LockedReturnEnergyFloorJoules { get; set; }
    public double LockedWithdrawalReserveJoules { get; set; }
    public double LockedReturnCoreMinimumJoules { get; set; }
    public int OriginalExtraWarperReserve { get; set; }
}
}
