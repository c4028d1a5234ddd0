namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// Input to NativeConstructionDroneReservePolicy.Evaluate. If any value from MaximumMechaDrones
/// through NativePendingJumpTicks is null, the result is blocked as cost or geometry unknown.
/// </summary>
public sealed class NativeConstructionDroneFacts
{
    /// <summary>
    /// Setting this together with TallStationTarget is blocked as a profile conflict.
    /// </summary>
    public bool VerticalStackTarget { get; set; }
    public bool TallStationTarget { get; set; }
    /// <summary>Exact Construction value; counts above 32 are blocked.</summary>
    public int? MaximumMechaDrones { get; set; }
    public double? NativeSpeedMetersPerSecond { get; set; }
    public double? NativeEnergyPerMeter { get; set; }
    public double? NativeEjectEnergyJoules { get; set; }
    public double? NativeRepairEnergyPerTick { get; set; }
    public double? OtherMechaPowerUpperWatts { get; set; }
    public double? AnchorRadiusMeters { get; set; }
    public double? MaximumTargetDistanceMeters { get; set; }
    public int? NativePendingJumpTicks { get; set; }
    /// <summary>The fixed pad pose used for the return closure, not the moved live-ship Eject.</summary>
    public double? FixedToLiveEjectDistanceMeters { get; set; }
    public NativeMechaBackgroundCostFacts IndependentMechaCosts { get; set; }
    /// <summary>
    /// Admits independent recharge only through the bounded recharge profile whose background cost
    /// object is the same instance as <see cref="IndependentMechaCosts"/>.
    /// </summary>
    public bool AllowBudgetedIndependentRecharge { get; set; }
    public NativeMechaRechargeFacts BoundedRechargeCosts { get; set; }
}

/// <summary>
/// When blocked, only BlockerCode is set. Proved stays false and the numeric fields stay zero.
/// </summary>
public sealed class NativeConstructionDroneReserve
{
    public bool VerticalStackTarget { get; internal set; }
    public bool TallStationTarget { get; internal set; }
    public bool Proved { get; internal set; }
    public string BlockerCode { get; internal set; }
    public long TailGameTicks { get; internal set; }
    public double PowerUpperWatts { get; internal set; }
    /// <summary>Includes the immediately ending native tick plus eject spawn/finish costs.</summary>
    public double TailAndNextTickEnergyJoules { get; internal set; }
}
