/*
 * Reports what a native surface navigation did: start, fly, arrival and release observations,
 * ticks spent, the final movement state, and a final distance that may be null.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class NativeSurfaceNavigationReadback
    {
        public int EvidenceVersion { get; set; }
        public double? FinalSurfaceDistanceMetres { get; set; }
        public string MovementState { get; set; }
        public bool NativeArrivalObserved { get; set; }
        public bool NativeFlyObserved { get; set; }
        public long NativeGameTicks { get; set; }
        public bool NativeNavigationReleased { get; set; }
        public bool NativeNavigationStarted { get; set; }
    }
}
