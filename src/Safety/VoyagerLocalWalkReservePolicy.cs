/*
 * Computes a worst-case energy reserve for walking on a planet in RTS mode, and checks whether the
 * last stop ticks can still be paid for. Evaluate validates the walk facts and optionally adds a
 * recharge cost from the mecha cost policies. It builds an upper bound on power, with an optional
 * water-drift term, and turns it into energy per native tick, for the 13 stop ticks and for 60
 * ticks. CalculateNativeGravityUpperBound supplies the gravity input that the drift term needs.
 * CanFund tests a partly finished stop against core and loaded energy.
 */
using System;
using System.Collections.Generic;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Every nullable value must be finite and non-negative for Evaluate to prove a reserve; null
    /// means not observed.
    /// </summary>
    public sealed class VoyagerLocalWalkFacts
    {
        public bool ModeTransitionsExcluded { get; set; }
        public double? WalkSpeed { get; set; }
        public double? WalkPowerWatts { get; set; }
        public double? MiningPowerWatts { get; set; }
        public double? OtherWorkPowerWatts { get; set; }
        public double? ReactorConsumptionRatio { get; set; }
        public double? RtsSpeed { get; set; }
        public double? ManualSpeed { get; set; }
        public double? SoftLandingRecover { get; set; }
        public bool IncludePotentialWaterDrift { get; set; }
        public double? NativeThrustPowerPerAcceleration { get; set; }
        public double? NativeGravityUpperBound { get; set; }
        public NativeMechaBackgroundCostFacts IndependentMechaCosts { get; set; }
        public NativeMechaRechargeFacts BoundedRechargeCosts { get; set; }
        public double AdditionalNativePowerUpperWatts { get; set; }
    }

    public sealed class VoyagerLocalWalkReserve
    {
        public bool Proved { get; internal set; }
        public string BlockerCode { get; internal set; }
        public double? PerNativeTickEnergyJoules { get; internal set; }
        public double? WorkPowerUpperWatts { get; internal set; }
        /// <summary>
        /// Null when combat-core debits were excluded and no recharge term was added.
        /// </summary>
        public NativeMechaRechargeCost BudgetedRecharge { get; internal set; }
        // 13 native stop ticks, 0.01666666753590107 s each.
        public double? StopEnergyJoules { get; internal set; }
    }

    public static class VoyagerLocalWalkReservePolicy
    {
        public const int StopGameTicks = 13;
        public const double NativeTickSeconds = 0.01666666753590107;

        /// <summary>
        /// The planet radius must be 120 to 6000, and the player radius within -10 to +20 of it.
        /// Example: planet 200, player 205 gives max(215, 185) + 0.01 = 215.01, which is below 240,
        /// so the ray fits.
        /// </summary>
        public static bool WaterRayFitsQueriedBall(double nativePlanetRadius, double actualPlayerRadius)
        {
            return Finite(nativePlanetRadius) && nativePlanetRadius >= 120d && nativePlanetRadius <= 6000d &&
                   Finite(actualPlayerRadius) && actualPlayerRadius >= nativePlanetRadius - 10d &&
                   actualPlayerRadius <= nativePlanetRadius + 20d &&
                   Math.Max(actualPlayerRadius + 10d, Math.Abs(actualPlayerRadius - 20d)) + .01d < nativePlanetRadius + 40d;
        }

        public static VoyagerLocalWalkReserve Evaluate(VoyagerLocalWalkFacts f)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            // Walk speed must be 1 to 60, manual speed exactly 0, and RTS speed at most walk speed
            // plus 0.01; any unknown value or violation blocks with one shared code.
            if (!f.ModeTransitionsExcluded || !Known(f.WalkSpeed) || !Known(f.WalkPowerWatts) ||
                !Known(f.MiningPowerWatts) || !Known(f.OtherWorkPowerWatts) ||
                !Known(f.ReactorConsumptionRatio) || !Known(f.RtsSpeed) || !Known(f.ManualSpeed) ||
                !Known(f.SoftLandingRecover) || f.WalkSpeed < 1d || f.WalkSpeed > 60d ||
                f.ReactorConsumptionRatio <= 0d || f.SoftLandingRecover > 1d ||
                f.ManualSpeed != 0d || f.RtsSpeed > f.WalkSpeed + .01 || !Finite(f.AdditionalNativePowerUpperWatts))
                return new VoyagerLocalWalkReserve { BlockerCode = "native_rts_walk_mode_or_tail_unproved" };
            NativeMechaRechargeCost rechargeCost = null;
            // When the independent debits are not excluded, a recharge cost is required. It must
            // be computed from the very same background facts object, compared by reference rather
            // than by value.
            if (!NativeMechaBackgroundCostPolicy.IndependentCombatCoreDebitsExcluded(f.IndependentMechaCosts))
            {
                string costBlocker = NativeMechaRechargeCostPolicy.BackgroundBlocker(f.IndependentMechaCosts);
                if (costBlocker != null)
                    return new VoyagerLocalWalkReserve { BlockerCode = costBlocker };
                if (!ReferenceEquals(f.IndependentMechaCosts, f.BoundedRechargeCosts?.Background))
                    return new VoyagerLocalWalkReserve { BlockerCode = "native_independent_cost_facts_mismatch" };
                rechargeCost = NativeMechaRechargeCostPolicy.Evaluate(f.BoundedRechargeCosts);
                if (!rechargeCost.Proved)
                    return new VoyagerLocalWalkReserve { BlockerCode = rechargeCost.BlockerCode };
            }
            // Speed gets 0.01 of slack, doubled for water drift. Example: walk 6, power 1000 W,
            // ratio 1, no drift gives 1000 × 1.00167 × max(1, 1.00167), about 1003 W; with drift
            // both factors are about 2.003, about 4013 W.
            double physicsSpeed = f.WalkSpeed.Value + .01,
                walkWatts = f.WalkPowerWatts.Value *
                    ((physicsSpeed * (f.IncludePotentialWaterDrift ? 2d : 1d)) / f.WalkSpeed.Value) *
                    Math.Max(1d, physicsSpeed * (f.IncludePotentialWaterDrift ? 2d : 1d) / 6d) *
                    f.ReactorConsumptionRatio.Value,
                mechaWatts = walkWatts + (f.MiningPowerWatts.Value + f.OtherWorkPowerWatts.Value) *
                    f.ReactorConsumptionRatio.Value;
            if (f.IncludePotentialWaterDrift)
            {
                // The drift term needs thrust power and a gravity bound; if either is missing the
                // whole reserve is unproved rather than computed without it.
                double? drift = CalculatePotentialDriftPowerUpperBound(f.NativeThrustPowerPerAcceleration,
                    f.NativeGravityUpperBound, f.ReactorConsumptionRatio);
                if (!drift.HasValue)
                    return new VoyagerLocalWalkReserve { BlockerCode = "native_potential_drift_cost_unproved" };
                mechaWatts += drift.Value;
            }
            // Watts times the native tick length, plus any recharge energy per tick. The stop
            // reserve is 13 ticks, and WorkPowerUpperWatts is 60 ticks of energy, which is about
            // one second.
            double perTickEnergy = ((mechaWatts + f.AdditionalNativePowerUpperWatts) *
                NativeTickSeconds) + (rechargeCost?.PerNativeTickEnergyUpperJoules ?? 0d),
                stop = perTickEnergy * StopGameTicks,
                work = perTickEnergy * 60d;
            // This also catches overflow to infinity from very large inputs; a non-finite result
            // blocks rather than being clamped.
            if (!Finite(mechaWatts) || !Finite(perTickEnergy) || !Finite(stop) || !Finite(work))
                return new VoyagerLocalWalkReserve { BlockerCode = "native_rts_walk_energy_overflow" };
            return new VoyagerLocalWalkReserve
            {
                Proved = true, PerNativeTickEnergyJoules = perTickEnergy,
                WorkPowerUpperWatts = work, StopEnergyJoules = stop,
                BudgetedRecharge = rechargeCost
            };
        }

        // Bounds gravity from the planet radii and the star's mass and physics radius.
        public static double? CalculateNativeGravityUpperBound(IReadOnlyList<double> planetRadii,
            double? starMass, double? starPhysicsRadius)
        {
            // Accepts 1 to 64 planet radii and a positive star mass and physics radius; otherwise
            // returns null.
            if (planetRadii == null || planetRadii.Count < 1 || planetRadii.Count > 64 ||
                !Known(starMass) || !Known(starPhysicsRadius) || starMass.Value <= 0d || starPhysicsRadius.Value <= 0d)
                return null;
            double quadratic = 0d;
            foreach (var x in planetRadii)
            {
                if (!Finite(x) || x < 120d || x > 6000d) return null;
                // The planet term is the largest √r × 3.5; radius 400 gives 70.
                quadratic = Math.Max(quadratic, Math.Sqrt(x) * 3.5d);
            }
            // The star term multiplies the mass by the fixed factors, quadruples it, then divides
            // by the squared physics radius. Each intermediate is checked, so overflow yields
            // null.
            double gmc = 6.4e13d * starMass.Value * 1.3538551990520382e-06;
            if (!Finite(gmc)) return null;
            gmc *= 4d;
            double radiusSquared = starPhysicsRadius.Value * starPhysicsRadius.Value;
            if (!Finite(gmc) || !Finite(radiusSquared) || radiusSquared <= 0d) return null;
            double starBound = gmc / radiusSquared;
            if (!Finite(starBound)) return null;
            // The total is 4 × (planet term + star term + 1), and it is returned only if it also
            // survives the float drift-force conversion.
            double total = 4d * (quadratic + starBound + 1d);
            return Finite(total) && PotentialDriftForceUpper(total) != null ? (double?)total : null;
        }

        // The drift force is at most 1000 + gravity; its power is that force times the
        // thrust power per acceleration and the reactor consumption ratio.
        public static double? CalculatePotentialDriftPowerUpperBound(double? thrustPowerPerAcceleration,
            double? gravityUpper, double? reactorConsumptionRatio)
        {
            if (!Known(thrustPowerPerAcceleration) || !Known(gravityUpper) || !Known(reactorConsumptionRatio) ||
                reactorConsumptionRatio.Value <= 0d)
                return null;
            // Example: gravity 300 gives a force of 1300; with thrust 2 and ratio 1 the bound is
            // 2600 W.
            double? force = PotentialDriftForceUpper(gravityUpper.Value);
            if (force == null) return null;
            double watts = thrustPowerPerAcceleration.Value * reactorConsumptionRatio.Value;
            if (!Finite(watts)) return null; watts *= force.Value;
            return Finite(watts) ? (double?)watts : null;
        }

        private static double? PotentialDriftForceUpper(double gravityUpper)
        {
            // Evaluated in float, so a gravity bound beyond float range becomes infinity and
            // yields null.
            float a = (float)gravityUpper, total = 1000f + a;
            return !float.IsNaN(a) && !float.IsInfinity(a) && !float.IsNaN(total) && !float.IsInfinity(total) ? (double?)total : null;
        }

        public static bool CanFund(double? core, double? loaded, double? originalReturnFloor,
            double? perTickEnergy, int remainingTicks)
        {
            // Only the final 1 to 13 stop ticks can be funded here; a core value of zero or less
            // always fails.
            if (!Known(core) || core.Value <= 0d || !Known(loaded) || !Known(originalReturnFloor) || !Known(perTickEnergy) ||
                remainingTicks < 1 || remainingTicks > StopGameTicks)
                return false;
            // Example: 100 J per tick over 13 ticks is 1300 J. Core needs at least 1300 J and
            // loaded energy at least floor + 1300; equality is enough.
            double movement = perTickEnergy.Value * remainingTicks,
                required = originalReturnFloor.Value + movement;
            return Finite(movement) && Finite(required) && core >= movement && loaded >= required;
        }

        private static bool Known(double? value) { return value != null && Finite(value.Value); }
        /// <summary>
        /// Finite here also excludes negatives, so Known accepts zero but rejects null, NaN,
        /// infinity and any negative value.
        /// </summary>
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d; }
    }
}
