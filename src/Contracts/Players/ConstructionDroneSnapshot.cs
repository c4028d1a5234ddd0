/*
 * Drone counts and flags stored as plain settable values. Nothing here makes Total equal the sum
 * of Working and Idle, or ties Alive to either.
 */
namespace Norretro.Contracts.Players
{
    public sealed class ConstructionDroneSnapshot
    {
        public bool? ActiveObservationsComplete { get; set; }
        public int Alive { get; set; }
        public bool ConstructionEnabled { get; set; }
        public bool Enabled { get; set; }
        public int Idle { get; set; }
        public int PendingBuildTargets { get; set; }
        public int PendingRepairTargets { get; set; }
        public int Total { get; set; }
        public int Working { get; set; }
    }
}
