/*
 * Plans native movement across a planet's surface by arc distance, target and arrival tolerance.
 * It holds the fly and sail thresholds, tick limits including a landing reserve, and energy
 * figures: a per-tick upper bound, a protected floor and the required loaded energy.
 */
namespace Norretro.Contracts.Actions
{
    using Norretro.Contracts.Factory;

    public sealed class NativeSurfaceNavigationPlan
    {
        public double ArcDistanceMetres { get; set; }
        public double ArrivalToleranceMetres { get; set; }
        /// <summary>
        /// BindingHash and PlayerActionStateHash are nullable, unlike SessionId and
        /// NativeOperation.
        /// </summary>
        public string? BindingHash { get; set; }
        public double EnergyUpperPerTickJoules { get; set; }
        public int EvidenceVersion { get; set; }
        public long LandingReserveGameTicks { get; set; }
        public long MaximumGameTicks { get; set; }
        public double NativeFlyThresholdMetres { get; set; }
        public string NativeOperation { get; set; }
        public double NativeSailThresholdMetres { get; set; }
        public int PlanetId { get; set; }
        public string? PlayerActionStateHash { get; set; }
        public double ProtectedEnergyFloorJoules { get; set; }
        public double RequiredLoadedEnergyJoules { get; set; }
        public string SessionId { get; set; }
        public Vector3Snapshot? Target { get; set; }
    }
}
