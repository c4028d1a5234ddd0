namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// A null property means the fact was not observed. Both the check below and BackgroundBlocker
    /// treat null as a failure.
    /// </summary>
    public sealed class NativeMechaBackgroundCostFacts
    {
        public long? EnergyShieldCapacity { get; set; }
        public bool? EnergyShieldRechargeEnabled { get; set; }
        public bool? LaserActive { get; set; }
        public int? AmmoItemId { get; set; }
        public int? AmmoSelectSlot { get; set; }
        public int? AmmoRateOfFire { get; set; }
        public int? AmmoEnergyCost { get; set; }
        public bool? AmmoStorageEmptyAndUnfiltered { get; set; }
        public int? GroundFleetCount { get; set; }
        public int? SpaceFleetCount { get; set; }
    }

    public static class NativeMechaBackgroundCostPolicy
    {
        /// <summary>
        /// True only when every fact is observed and no combat drain can run. The shield must be
        /// empty or not recharging, the laser off, the chamber and storage empty, fire rate and
        /// cost zero, and both fleets empty. Unlike BackgroundBlocker, this also requires the
        /// shield to be empty or not recharging and the laser to be off.
        /// </summary>
        public static bool IndependentCombatCoreDebitsExcluded(NativeMechaBackgroundCostFacts f)
        {
            return f != null && f.EnergyShieldCapacity.HasValue
             && f.EnergyShieldCapacity.GetValueOrDefault() >= 0L
             && f.EnergyShieldRechargeEnabled.HasValue
             && (f.EnergyShieldCapacity.GetValueOrDefault() == 0L || f.EnergyShieldRechargeEnabled.GetValueOrDefault() == false)
             && f.LaserActive.HasValue && f.LaserActive.GetValueOrDefault() == false
             && f.AmmoItemId.HasValue && f.AmmoItemId.GetValueOrDefault() == 0
             && f.AmmoSelectSlot.HasValue && f.AmmoSelectSlot.GetValueOrDefault() >= 0
             && f.AmmoStorageEmptyAndUnfiltered.HasValue
             && f.AmmoStorageEmptyAndUnfiltered.GetValueOrDefault()
             && f.AmmoRateOfFire.HasValue && f.AmmoRateOfFire.GetValueOrDefault() == 0
             && f.AmmoEnergyCost.HasValue && f.AmmoEnergyCost.GetValueOrDefault() == 0
             && f.GroundFleetCount.HasValue && f.GroundFleetCount.GetValueOrDefault() == 0
             && f.SpaceFleetCount.HasValue && f.SpaceFleetCount.GetValueOrDefault() == 0;
        }
    }
}
