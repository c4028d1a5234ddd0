/*
 * Flat facts about a player's warper supply: the chamber's item, filter, inc, stack and grid
 * figures, the package count and inc, and flags for state, binding and freshness.
 */
namespace Norretro.Bridge.Core.Factory
{
    public sealed class MechaWarperSupplyFacts
    {
        public bool AutoReplenishWarper { get; set; }
        /// <summary>
        /// Counts, grid sizes and inc values are plain ints with no range checks here.
        /// </summary>
        public int ChamberBannedGridCount { get; set; }
        public int ChamberCount { get; set; }
        public int ChamberFilterItemId { get; set; }
        public int ChamberGridCount { get; set; }
        public int ChamberInc { get; set; }
        public bool ChamberIsFiltered { get; set; }
        public int ChamberItemId { get; set; }
        public int ChamberSlotCount { get; set; }
        public int ChamberStackSize { get; set; }
        public bool ControllerEnabled { get; set; }
        public bool CurrentPlanetVerified { get; set; }
        public bool IsAlive { get; set; }
        public bool IsGrounded { get; set; }
        public bool IsIdle { get; set; }
        public bool NativeGuideRunning { get; set; }
        public bool OwnedBindingVerified { get; set; }
        public int PackageCount { get; set; }
        public int PackageInc { get; set; }
        public bool PlayerStateHashFresh { get; set; }
    }
}
