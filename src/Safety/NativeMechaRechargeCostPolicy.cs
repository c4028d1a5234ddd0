/*
 * Turns observed mecha facts into a proved upper bound on per-tick shield and laser recharge
 * energy, or into the code of the first check that failed. Evaluate first runs the capture,
 * background, stability, core, reactor, shield, fuel and table checks in a fixed order. It then
 * folds every catalog item and the current selection through TryAccumulate to find the largest
 * reactor output, and derives weapon, shield and laser bounds from it. Every numeric check goes
 * through Finite, which also rejects negatives.
 */
using System;
using System.Collections.Generic;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// One fuel candidate. ReactorInc adds to a base multiplier of 1, and Productive chooses which
    /// level table scales it.
    /// </summary>
    public sealed class NativeRechargeItemFacts
    {
        public int ItemId { get; set; }
        public float ReactorInc { get; set; }
        public bool Productive { get; set; }
    }

    public sealed class NativeMechaRechargeFacts
    {
        public NativeMechaBackgroundCostFacts Background { get; set; }
        public bool StableCostInputs { get; set; }
        public double? CoreEnergyJoules { get; set; }
        public double? CoreCapacityJoules { get; set; }
        public double? ReactorPowerGenerationWatts { get; set; }
        public float? ShieldRechargeSpeed { get; set; }
        public int? CurrentReactorItemId { get; set; }
        public int? CurrentReactorItemInc { get; set; }
        public bool CurrentSelectionObserved { get; set; }
        public NativeRechargeItemFacts CurrentSelection { get; set; }
        public IReadOnlyList<NativeRechargeItemFacts> ItemCatalog { get; set; }
        public IReadOnlyList<double> IncTableMilli { get; set; }
        public IReadOnlyList<double> AccTableMilli { get; set; }
        public string CaptureBlockerCode { get; set; }
    }

    /// <summary>
    /// Proved is true and the four bounds are set only on success. A blocked result carries only
    /// BlockerCode.
    /// </summary>
    public sealed class NativeMechaRechargeCost
    {
        public bool Proved { get; internal set; }
        public string BlockerCode { get; internal set; }
        public double? WeaponPowerUpperWatts { get; internal set; }
        public double? ShieldRechargeEnergyPerNativeTickUpperJoules { get; internal set; }
        public double? LaserRechargeEnergyPerNativeTickUpperJoules { get; internal set; }
        public double? PerNativeTickEnergyUpperJoules { get; internal set; }
    }

    public static class NativeMechaRechargeCostPolicy
    {
        /// <summary>
        /// Catalogs outside 1..8192 entries are blocked. Tables must hold 11..64 entries, of which
        /// only indices 0..10 are read.
        /// </summary>
        public const int MaximumItemCount = 8192;
        public const int MaximumTableLength = 64;
        /// <summary>
        /// Ceiling for each of the shield and laser per-tick bounds, checked before the 1 J margin
        /// is added.
        /// </summary>
        private const double MaximumDebit = 1125899906842624d;

        public static NativeMechaRechargeCost Evaluate(NativeMechaRechargeFacts f)
        {
            // Checks stop at the first failure, so a result reports only one blocker even when
            // several apply.
            if (f == null) return Blocked("native_independent_cost_metadata_unobserved");
            // A blocker found during capture is passed through verbatim and takes precedence over
            // every other check.
            if (f.CaptureBlockerCode != null) return Blocked(f.CaptureBlockerCode);
            var background = BackgroundBlocker(f.Background);
            if (background != null) return Blocked(background);
            if (!f.StableCostInputs) return Blocked("native_independent_cost_stability_unproved");
            // Capacity must be positive and energy must lie in [0, capacity]. Known also rejects
            // NaN, infinities and negatives.
            if (!(Known(f.CoreEnergyJoules) && Known(f.CoreCapacityJoules) &&
                f.CoreCapacityJoules.Value > 0d && f.CoreEnergyJoules.Value <= f.CoreCapacityJoules.Value))
                return Blocked("native_independent_core_ratio_unproved");
            if (!Known(f.ReactorPowerGenerationWatts)) return Blocked("native_independent_reactor_power_unproved");
            if (!(f.ShieldRechargeSpeed.HasValue && Finite(f.ShieldRechargeSpeed.Value)))
                return Blocked("native_independent_shield_speed_unproved");
            // The reactor item id must be at least 0 and its inc in 0..10. A null CurrentSelection
            // is accepted for any id. A non-null one requires a nonzero id that matches the
            // selection's ItemId.
            if (!(f.CurrentReactorItemId.HasValue && f.CurrentReactorItemId.Value >= 0 &&
                f.CurrentReactorItemInc.HasValue && f.CurrentReactorItemInc.Value >= 0 && f.CurrentReactorItemInc.Value <= 10 &&
                f.CurrentSelectionObserved &&
                (f.CurrentSelection == null ||
                 (f.CurrentReactorItemId.Value != 0 && f.CurrentSelection.ItemId == f.CurrentReactorItemId.Value))))
                return Blocked("native_independent_current_fuel_unproved");
            if (!TableKnown(f.IncTableMilli) || !TableKnown(f.AccTableMilli))
                return Blocked("native_independent_fuel_tables_unproved");
            if (f.ItemCatalog == null || f.ItemCatalog.Count < 1 || f.ItemCatalog.Count > MaximumItemCount)
                return Blocked("native_independent_item_catalog_unproved");

            var generation = f.ReactorPowerGenerationWatts.Value;
            // Half the generation is the floor of the weapon bound, even when every fuel factor is
            // lower.
            var maximum = generation * 0.5d;
            if (!Finite(maximum)) return Blocked("native_independent_recharge_arithmetic_unproved");
            var identities = new HashSet<int>();
            foreach (var item in f.ItemCatalog)
            {
                // Null items, ids of 0 or below, and repeated ids all block the whole catalog.
                if (item == null || item.ItemId <= 0 || !identities.Add(item.ItemId))
                    return Blocked("native_independent_item_catalog_unproved");
                if (!TryAccumulate(item, generation, f.IncTableMilli, f.AccTableMilli, ref maximum))
                    return Blocked("native_independent_fuel_factor_unproved");
            }
            // The current selection is folded in even when it also appears in the catalog, since a
            // larger value can only raise the maximum.
            if (f.CurrentSelection != null && !TryAccumulate(f.CurrentSelection, generation, f.IncTableMilli, f.AccTableMilli, ref maximum))
                return Blocked("native_independent_fuel_factor_unproved");

            // Adds a margin of at least 1 W, or a relative 1e-12 for very large values. For
            // generation 1000 and a best factor of 1.25, maximum is 1250 and weapon is 1251.
            var weapon = maximum + Math.Max(1d, maximum * 1E-12);
            // Shield speeds below 3 are raised to 3, so the shield bound never uses a smaller
            // multiplier than that.
            var shield = weapon * VoyagerLocalWalkReservePolicy.NativeTickSeconds * Math.Max(3d, f.ShieldRechargeSpeed.Value);
            var laser = weapon * VoyagerLocalWalkReservePolicy.NativeTickSeconds * 1.8d;
            if (!Finite(weapon) || !Finite(shield) || !Finite(laser) || shield > MaximumDebit || laser > MaximumDebit)
                return Blocked("native_independent_recharge_arithmetic_unproved");
            // The 1 J margins are added after the MaximumDebit check, so each stored bound can
            // exceed that ceiling by 1.
            shield += 1d;
            laser += 1d;
            var total = shield + laser;
            if (!Finite(total)) return Blocked("native_independent_recharge_arithmetic_unproved");
            return new NativeMechaRechargeCost
            {
                Proved = true,
                WeaponPowerUpperWatts = weapon,
                ShieldRechargeEnergyPerNativeTickUpperJoules = shield,
                LaserRechargeEnergyPerNativeTickUpperJoules = laser,
                PerNativeTickEnergyUpperJoules = total
            };
        }

        /// <summary>
        /// Returns null only when every background fact is observed, the ammo chamber and storage
        /// are empty, fire rate and cost are zero, and both fleets are empty. Shield and laser only
        /// need to be observed, because Evaluate then charges their recharge as bounded costs.
        /// </summary>
        public static string BackgroundBlocker(NativeMechaBackgroundCostFacts f)
        {
            if (f == null) return "native_independent_background_unobserved";
            if (!(f.EnergyShieldCapacity.HasValue && f.EnergyShieldCapacity.Value >= 0 && f.EnergyShieldRechargeEnabled.HasValue))
                return "native_independent_shield_metadata_unproved";
            if (!f.LaserActive.HasValue) return "native_independent_laser_metadata_unproved";
            if (!f.AmmoItemId.HasValue) return "native_independent_ammo_chamber_unobserved";
            if (f.AmmoItemId.Value != 0) return "native_independent_ammo_chamber_not_empty";
            if (!(f.AmmoSelectSlot.HasValue && f.AmmoSelectSlot.Value >= 0))
                return "native_independent_ammo_slot_unproved";
            if (!f.AmmoStorageEmptyAndUnfiltered.HasValue)
                return "native_independent_ammo_storage_unobserved";
            if (!f.AmmoStorageEmptyAndUnfiltered.Value)
                return "native_independent_ammo_storage_not_empty_unfiltered";
            if (!(f.AmmoRateOfFire.HasValue && f.AmmoEnergyCost.HasValue))
                return "native_independent_ammo_fire_cost_unobserved";
            if (f.AmmoRateOfFire.Value != 0 || f.AmmoEnergyCost.Value != 0)
                return "native_independent_ammo_fire_cost_not_zero";
            if (!f.GroundFleetCount.HasValue) return "native_independent_ground_fleet_unobserved";
            if (f.GroundFleetCount.Value != 0) return "native_independent_ground_fleet_not_zero";
            if (!f.SpaceFleetCount.HasValue) return "native_independent_space_fleet_unobserved";
            if (f.SpaceFleetCount.Value != 0) return "native_independent_space_fleet_not_zero";
            return null;
        }

        /// <summary>
        /// Raises maximum to the largest of generation × factor over levels 0..10. Level 0 uses
        /// ReactorInc + 1. Each higher level multiplies that by 1 + table[level]. For ReactorInc
        /// 0.2, Productive, and inc[3] = 0.5, level 3 gives 1.2 × 1.5 = 1.8. Returns false on a
        /// non-finite value or a negative base.
        /// </summary>
        private static bool TryAccumulate(NativeRechargeItemFacts item, double generation, IReadOnlyList<double> inc, IReadOnlyList<double> acc, ref double maximum)
        {
            if (float.IsNaN(item.ReactorInc) || float.IsInfinity(item.ReactorInc)) return false;
            var baseFactor = item.ReactorInc + 1f;
            if (float.IsNaN(baseFactor) || float.IsInfinity(baseFactor) || baseFactor < 0f) return false;
            for (var level = 0; level <= 10; level++)
            {
                var factor = (double)baseFactor;
                // Indices up to 10 are safe only because TableKnown has already confirmed at least
                // 11 entries.
                if (level > 0) factor *= 1d + (item.Productive ? inc[level] : acc[level]);
                var candidate = generation * factor;
                if (!Finite(factor) || !Finite(candidate)) return false;
                if (candidate > maximum) maximum = candidate;
            }
            return true;
        }

        private static bool TableKnown(IReadOnlyList<double> values)
        {
            // Finite rejects negative entries, so 1 + value is always at least 1 and a level can
            // never shrink the factor.
            if (values == null || values.Count < 11 || values.Count > MaximumTableLength) return false;
            for (var i = 0; i <= 10; i++)
                if (!Finite(values[i]) || !Finite(1d + values[i])) return false;
            return true;
        }

        private static bool Known(double? x) { return x.HasValue && Finite(x.Value); }
        /// <summary>
        /// Despite its name, this also fails on negative values, so each Known or Finite check
        /// enforces non-negativity.
        /// </summary>
        private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0d; }
        private static NativeMechaRechargeCost Blocked(string code) { return new NativeMechaRechargeCost { BlockerCode = code }; }
    }
}
