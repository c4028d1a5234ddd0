/*
 * Holds the data passed into and out of warp entry and stop decisions: an immutable control state,
 * the facts for entering warp, a bound on exit distance, and the entry and stop results. Setters
 * on the decisions and the bound are internal, so only code in this assembly fills them. Each
 * decision starts from the Ready state with an empty blocker list.
 */
namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// Immutable record of whether warp entry was attempted and whether a stop
/// has been latched.
/// </summary>
public sealed class VoyagerWarpControlState
{
    /// <summary>
    /// Shared starting state, with neither entry attempted nor stop latched.
    /// </summary>
    public static VoyagerWarpControlState Ready { get; } = new(false, false);
    public bool EntryAttempted { get; }
    public bool StopLatched { get; }
    private VoyagerWarpControlState(bool entryAttempted, bool stopLatched) { EntryAttempted = entryAttempted; StopLatched = stopLatched; }
    /// <summary>
    /// Each transition returns a new instance and keeps the other flag, so a latched stop survives
    /// ClaimEntry and a claimed entry survives LatchStop; Ready itself never changes.
    /// </summary>
    internal VoyagerWarpControlState ClaimEntry() => new(true, StopLatched);
    internal VoyagerWarpControlState LatchStop() => new(EntryAttempted, true);
}

/// <summary>Already-current native/spatial/resource facts and worst-case bounds.</summary>
public sealed class VoyagerWarpEntryFacts
{
    /// <summary>
    /// Defaults to VoyagerWarpControlPolicy.DefaultControlLatencyGameTicks when a caller leaves it
    /// unset.
    /// </summary>
    public int ControlLatencyGameTicks { get; set; } = VoyagerWarpControlPolicy.DefaultControlLatencyGameTicks;
    public bool OwnedBindingVerified { get; set; }
    public bool ExclusiveBindingVerified { get; set; }
    public bool FactsFresh { get; set; }
    public bool StopRequested { get; set; }
    public bool IsAlive { get; set; }
    public bool IsSailing { get; set; }
    public bool ControllerEnabled { get; set; }
    public bool NativeGuideRunning { get; set; }
    public int LocalPlanetId { get; set; }
    public int ThrusterLevel { get; set; }
    public bool WarpCommand { get; set; }
    public float WarpState { get; set; }
    public double CoreEnergyJoules { get; set; }
    public double NativeStartThresholdJoules { get; set; }
    public int NativeWarperCount { get; set; }
    public int CurrentLegRemainingEntries { get; set; }
    public int ReturnRemainingEntries { get; set; }
    public int ExtraWarperReserve { get; set; }
    public bool RemainingBudgetLocked { get; set; }
    public double AvailableEnergyJoules { get; set; }
    public double LockedRemainingLegEnergyJoules { get; set; }
    public double ReturnEnergyFloorJoules { get; set; }
    public double HeadingErrorDegrees { get; set; }
    public bool TargetNativelyVisible { get; set; }
    public bool PathEnvelopeLegallyObservable { get; set; }
    public VoyagerWarpPathEnvelope PathEnvelope { get; set; }
    public double ClearPathDistanceMeters { get; set; }
    public double MaxWarpSpeed { get; set; }
    public double OrdinarySpeedUpperBound { get; set; }
}

/// <summary>
/// Its values stay at zero, Computed false and BlockerCode null until assembly code fills them.
/// </summary>
public sealed class VoyagerWarpExitDistanceBound
{
    public int ControlLatencyGameTicks { get; internal set; }
    public int NativeDecayGameTicks { get; internal set; }
    public double WarpDistanceUpperBoundMeters { get; internal set; }
    public double OrdinaryCoastUpperBoundMeters { get; internal set; }
    public double DistanceUpperBoundMeters { get; internal set; }
    public bool Computed { get; internal set; }
    public string BlockerCode { get; internal set; }
}

public sealed class VoyagerWarpEntryDecision
{
    public bool Allowed { get; internal set; }
    /// <summary>
    /// A new decision reports Ready, a fresh empty exit bound and no blockers; RequiredWarpers and
    /// RequiredEnergyJoules stay null unless set.
    /// </summary>
    public VoyagerWarpControlState NextState { get; internal set; } = VoyagerWarpControlState.Ready;
    public int? RequiredWarpers { get; internal set; }
    public double? RequiredEnergyJoules { get; internal set; }
    public VoyagerWarpExitDistanceBound ExitBound { get; internal set; } = new();
    public System.Collections.Generic.List<Norretro.Contracts.Celestial.VoyagerRouteBlocker> Blockers { get; } = new();
}

public sealed class VoyagerWarpStopDecision
{
    /// <summary>
    /// Starts with every flag false and NextState Ready; only code in this assembly can change
    /// them.
    /// </summary>
    public bool ClearOwnedWarpCommand { get; internal set; }
    public bool NativeExitObserved { get; internal set; }
    public bool NormalBrakingRequired { get; internal set; }
    public bool StopSettled { get; internal set; }
    /// <summary>Warp stop completion alone is never an ordinary flight success.</summary>
    public bool FlightSucceeded => false;
    public VoyagerWarpControlState NextState { get; internal set; } = VoyagerWarpControlState.Ready;
    public System.Collections.Generic.List<Norretro.Contracts.Celestial.VoyagerRouteBlocker> Blockers { get; } = new();
}
