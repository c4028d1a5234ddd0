/*
 * Checks whether loaded energy above a protected return floor covers three amounts. These are the
 * next control and braking phase, 30 seconds of extra mecha power, and a 17-tick native warp exit
 * when a warp tail exists. Evaluate requires every fact present and finite non-negative, derives
 * each upper bound and blocks on overflow. CanSpendBeforeFloor then makes the final comparison.
 * The decision carries the derived amounts once computed, and a blocker code when not proved.
 */
using System;

namespace Norretro.Bridge.Core.Safety
{
    public sealed class VoyagerControlReserveFacts
    {
        public double? AvailableLoadedEnergyJoules { get; set; }
        public double? ProtectedReturnFloorJoules { get; set; }
        public double? ThrustPowerPerAcceleration { get; set; }
        public double? EnergyConsumptionCoefficient { get; set; }
        public double? NativeEnergyScale { get; set; }
        public double? OrdinarySpeedUpperBound { get; set; }
        public double? WarpStartPowerPerSpeed { get; set; }
        public double? WarpKeepingPowerPerSpeed { get; set; }
        public double? MaxWarpSpeed { get; set; }
        public bool? HasNativeWarpTail { get; set; }
        public double? ExtraMechaPowerUpperBoundWatts { get; set; }
    }

    public sealed class VoyagerControlReserveDecision
    {
        public bool Proved { get; internal set; }
        public double? RequiredMarginJoules { get; internal set; }
        public double? NativeExitEnergyUpperJoules { get; internal set; }
        public double? NextControlAndBrakingEnergyUpperJoules { get; internal set; }
        public string BlockerCode { get; internal set; }
    }

    public static class VoyagerControlReservePolicy
    {
        public const double NativeSailEnergyFactor = 3.0;
        public const int ExtraMechaWorkReserveSeconds = 30;
        public const int NativeExitReserveGameTicks = 17;

        public static VoyagerControlReserveDecision Evaluate(VoyagerControlReserveFacts facts)
        {
            if (facts == null) throw new ArgumentNullException("facts");
            if (!facts.AvailableLoadedEnergyJoules.HasValue || !facts.ProtectedReturnFloorJoules.HasValue ||
                !facts.ThrustPowerPerAcceleration.HasValue || !facts.EnergyConsumptionCoefficient.HasValue ||
                !facts.NativeEnergyScale.HasValue || !facts.OrdinarySpeedUpperBound.HasValue ||
                !facts.WarpStartPowerPerSpeed.HasValue || !facts.WarpKeepingPowerPerSpeed.HasValue ||
                !facts.MaxWarpSpeed.HasValue || !facts.HasNativeWarpTail.HasValue ||
                !facts.ExtraMechaPowerUpperBoundWatts.HasValue)
                return Blocked("voyager_control_reserve_facts_unavailable");

            double loaded = facts.AvailableLoadedEnergyJoules.Value;
            double floor = facts.ProtectedReturnFloorJoules.Value;
            double acceleration = facts.ThrustPowerPerAcceleration.Value;
            double coefficient = facts.EnergyConsumptionCoefficient.Value;
            double energyScale = facts.NativeEnergyScale.Value;
            double speed = facts.OrdinarySpeedUpperBound.Value;
            double warpStart = facts.WarpStartPowerPerSpeed.Value;
            double warpKeep = facts.WarpKeepingPowerPerSpeed.Value;
            double warpSpeed = facts.MaxWarpSpeed.Value;
            double mechaPower = facts.ExtraMechaPowerUpperBoundWatts.Value;
            if (!FiniteNonnegative(loaded) || !FiniteNonnegative(floor) || !FiniteNonnegative(acceleration) ||
                !FiniteNonnegative(coefficient) || !FiniteNonnegative(energyScale) ||
                !FiniteNonnegative(speed) || !FiniteNonnegative(warpStart) ||
                !FiniteNonnegative(warpKeep) || !FiniteNonnegative(warpSpeed) ||
                !FiniteNonnegative(mechaPower))
                return Blocked("voyager_control_reserve_facts_invalid");

            // Scale is raised to at least 1 here, so a scale below 1 never lowers this bound.
            // Acceleration 2, coefficient 1 and scale 0.5 give 3 × 2 × 1 × 1 = 6.
            double maxSailEquivalentDrivePower = NativeSailEnergyFactor * acceleration *
                coefficient * Math.Max(1.0, energyScale);
            // With speed 10 the factor is 7.2 + 20 + 15 = 42.2, so a drive bound of 6 gives 253.2
            // J.
            double nextControlAndBraking = maxSailEquivalentDrivePower *
                    (2 * speed * 0.36 + 20 + speed * 1.5);
            // Scale is used as given here, not raised to 1. Start 1, keep 2, warp speed 10,
            // coefficient 1 and scale 1 give 3 × 10 × 17 / 60 = 8.5 J. With no tail the amount is
            // zero.
            double nativeExit = facts.HasNativeWarpTail.Value
                ? (warpStart + warpKeep) * warpSpeed * coefficient * energyScale *
                    NativeExitReserveGameTicks / 60.0
                : 0;
            // Mecha power of 5 W reserves 150 J.
            double workReserve = mechaPower * ExtraMechaWorkReserveSeconds;
            double consumablePhase = nextControlAndBraking + workReserve;
            double requiredMargin = consumablePhase + nativeExit;
            double requiredLoaded = floor + requiredMargin;
            // Products and sums of finite inputs can still reach infinity; that is blocked here
            // rather than compared.
            if (!FiniteNonnegative(maxSailEquivalentDrivePower) ||
                !FiniteNonnegative(nextControlAndBraking) || !FiniteNonnegative(nativeExit) ||
                !FiniteNonnegative(workReserve) || !FiniteNonnegative(consumablePhase) ||
                !FiniteNonnegative(requiredMargin) || !FiniteNonnegative(requiredLoaded))
                return Blocked("voyager_control_reserve_overflow");
            // The amounts are returned even when not proved; only Blocked results leave them null.
            bool proved = CanSpendBeforeFloor(loaded, floor, consumablePhase, nativeExit);
            return new VoyagerControlReserveDecision
            {
                Proved = proved,
                RequiredMarginJoules = requiredMargin,
                NativeExitEnergyUpperJoules = nativeExit,
                NextControlAndBrakingEnergyUpperJoules = nextControlAndBraking,
                BlockerCode = proved ? null : "voyager_control_return_floor_insufficient"
            };
        }

        /// <summary>
        /// Any non-finite or negative input, an overflowing sum, or loaded below the floor gives
        /// false. Loaded 1300, floor 1000, cost 253.2 and exit 8.5 need 1261.7, so the result is
        /// true; loaded 1250 gives false.
        /// </summary>
        public static bool CanSpendBeforeFloor(
            double loaded, double floor, double exactPaidCost, double remainingNativeExitEnergy)
        {
            if (!FiniteNonnegative(loaded) || !FiniteNonnegative(floor) ||
                !FiniteNonnegative(exactPaidCost) || !FiniteNonnegative(remainingNativeExitEnergy))
                return false;
            double exactRequiredMargin = exactPaidCost + remainingNativeExitEnergy;
            double exactRequiredLoaded = floor + exactRequiredMargin;
            if (!FiniteNonnegative(exactRequiredMargin) || !FiniteNonnegative(exactRequiredLoaded) ||
                loaded < floor)
                return false;
            // Both the total and the headroom above the floor must cover the need.
            return loaded >= exactRequiredLoaded && loaded - floor >= exactRequiredMargin;
        }

        private static VoyagerControlReserveDecision Blocked(string code)
        {
            // Proved stays false and every amount stays null.
            return new VoyagerControlReserveDecision { BlockerCode = code };
        }

        private static bool FiniteNonnegative(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }
    }
}
