/*
 * Holds the warp-entry control flags as immutable values, together with a settable bag of facts
 * that describes the current state of the native warp path.
 */
namespace Norretro.Bridge.Core.Safety
{
    public sealed class VoyagerWarpControlState
    {
        /// <summary>
        /// Ready is the only public starting point, with both flags false. The constructor is
        /// private, so every other state comes from ClaimEntry or LatchStop.
        /// </summary>
        public static VoyagerWarpControlState Ready { get; } = new VoyagerWarpControlState(false, false);
        private VoyagerWarpControlState(bool entryAttempted, bool stopLatched) { EntryAttempted = entryAttempted; StopLatched = stopLatched; }
        public bool EntryAttempted { get; } public bool StopLatched { get; }
        /// <summary>
        /// Each transition returns a new instance that sets its own flag and copies the other.
        /// Flags therefore only go from false to true, and the transitions are internal, so only
        /// this assembly can advance the state.
        /// </summary>
        internal VoyagerWarpControlState ClaimEntry() => new VoyagerWarpControlState(true, StopLatched);
        internal VoyagerWarpControlState LatchStop() => new VoyagerWarpControlState(EntryAttempted, true);
    }

    /// <summary>
    /// Current owner facts for the native warp path.
    /// </summary>
    public sealed class VoyagerWarpEntryFacts
    {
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
        /// <summary>All declared entries still needed after this transition.</summary>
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
        /// <summary>
        /// Defaults to 2 game ticks when not set.
        /// </summary>
        public int ControlLatencyGameTicks { get; set; } = 2;
    }
}
