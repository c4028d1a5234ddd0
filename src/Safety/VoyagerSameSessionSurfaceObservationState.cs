namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// FirstSampleObserved comes first, so it is the default value of this state.
    /// </summary>
    public enum VoyagerSameSessionSurfaceObservationState
    {
        FirstSampleObserved,
        Bound,
        Rejected
    }
}
