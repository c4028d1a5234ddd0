/*
 * Decides whether construction drones, driven by a replica of the native fixed-tick update, can
 * finish within bounded ticks and energy. Evaluate takes a NativeConstructionDroneFacts, blocks on
 * missing or out-of-range inputs and on background mecha costs it cannot account for, and picks
 * distance limits for the ordinary, tall-station, vertical-stack or measured-ordinary profile. It
 * returns a NativeConstructionDroneReserve that is either Proved, with tick and energy bounds, or
 * carries a BlockerCode. The step methods replay one tick of drone motion and test it against the
 * same limits, and CanFundNativeTail checks stored energy against a computed tail.
 */
using System;
using Norretro.Contracts.Celestial;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety
{
    // Inventory-independent native cost/geometry profile reserve.
    public sealed class NativeConstructionDroneFacts
    {
        public bool VerticalStackTarget { get; set; }
        public bool TallStationTarget { get; set; }
        /// <summary>
        /// Evaluate blocks if any nullable value from here through NativePendingJumpTicks is null.
        /// FixedToLiveEjectDistanceMeters may stay null, which only drops ReturnClosureFraction to
        /// 1/4.
        /// </summary>
        public int? MaximumMechaDrones { get; set; }
        public double? NativeSpeedMetersPerSecond { get; set; }
        public double? NativeEnergyPerMeter { get; set; }
        public double? NativeEjectEnergyJoules { get; set; }
        public double? NativeRepairEnergyPerTick { get; set; }
        public double? OtherMechaPowerUpperWatts { get; set; }
        public double? AnchorRadiusMeters { get; set; }
        public double? MaximumTargetDistanceMeters { get; set; }
        public int? NativePendingJumpTicks { get; set; }
        public double? FixedToLiveEjectDistanceMeters { get; set; }
        /// <summary>
        /// When set, Evaluate replaces the profile limits with MeasuredOrdinaryEnvelope of
        /// MaximumTargetDistanceMeters, and it blocks if either profile flag is also set.
        /// </summary>
        public bool UseMeasuredOrdinaryEnvelope { get; set; }
        public NativeMechaBackgroundCostFacts IndependentMechaCosts { get; set; }
        /// <summary>
        /// These are consulted only when IndependentMechaCosts do not exclude combat-core debits,
        /// and BoundedRechargeCosts.Background must then be the very same instance as
        /// IndependentMechaCosts.
        /// </summary>
        public bool AllowBudgetedIndependentRecharge { get; set; }
        public NativeMechaRechargeFacts BoundedRechargeCosts { get; set; }
    }
    /// <summary>
    /// Blocked results set only BlockerCode, leaving Proved false and every number zero. Proved
    /// results leave BlockerCode null and fill in all limits and bounds.
    /// </summary>
    public sealed class NativeConstructionDroneReserve
    {
        public bool VerticalStackTarget { get; internal set; }
        public bool TallStationTarget { get; internal set; }
        public bool MeasuredOrdinaryEnvelope { get; internal set; }
        public double TargetDistanceLimitMeters { get; internal set; }
        public double DroneDistanceLimitMeters { get; internal set; }
        public bool Proved { get; internal set; }
        public string BlockerCode { get; internal set; }
        /// <summary>
        /// Whole ticks taken from Evaluate's tick bound, which Evaluate keeps at or below 7200.
        /// </summary>
        public long TailGameTicks { get; internal set; }
        public double PowerUpperWatts { get; internal set; }
        public double TailAndNextTickEnergyJoules { get; internal set; }
    }
    /// <summary>
    /// Input to PredictCopiedOrdinaryStep and CopiedStepWouldNativeRecycle. Position is double
    /// precision while the other vectors are float, and the default instances keep freshly built
    /// facts non-null.
    /// </summary>
    public sealed class NativeConstructionDroneMotionFacts
    {
        /// <summary>
        /// PredictCopiedOrdinaryStep accepts stages 1 to 4. Stage 1 eases from Eject toward
        /// Initial, stage 3 holds position, and stages 2 and 4 approach Target.
        /// </summary>
        public int Stage { get; set; }
        public UniversalPositionSnapshot Position { get; set; } = new UniversalPositionSnapshot();
        public Vector3Snapshot Target { get; set; } = new Vector3Snapshot();
        public Vector3Snapshot Initial { get; set; } = new Vector3Snapshot();
        public Vector3Snapshot Eject { get; set; } = new Vector3Snapshot();
        public float Progress { get; set; }
        public float SpeedMetersPerSecond { get; set; }
    }

    public static class NativeConstructionDroneReservePolicy
    {
        /// <summary>
        /// Ordinary-profile limits. The tall-station and vertical-stack pairs below widen them, and
        /// callers pick exactly one pair from the profile flags.
        /// </summary>
        public const double MaximumTargetDistanceMeters = 26.0;
        public const double MaximumDroneDistanceMeters = 28.0;
        public const double MaximumAnchorDisplacementMeters = 0.01;
        /// <summary>
        /// Eject displacement bound that earns the ordinary 11/20 return fraction, while tall
        /// stations use the stricter 0.0029 m bound for 2/3.
        /// </summary>
        public const double MaximumTighterReturnEjectDisplacementMeters = 0.0109;
        public const double MaximumTallStationTargetDistanceMeters = 33.0;
        public const double MaximumTallStationDroneDistanceMeters = 34.0;
        public const double MaximumTallStationAnchorDisplacementMeters = 0.0025;
        public const double MaximumTallStationEjectDisplacementMeters = 0.0029;
        public const double MaximumVerticalStackTargetDistanceMeters = 46.0;
        public const double MaximumVerticalStackDroneDistanceMeters = 48.0;

        /// <summary>
        /// True only for unstacked drones that have no retained control, start a new paid window,
        /// or retained a measured profile. A null retainedMeasuredProfile counts as false.
        /// </summary>
        public static bool UseMeasuredOrdinaryWindow(
            bool stacked, bool hasRetainedControl, bool startsNewPaidWindow,
            bool? retainedMeasuredProfile)
        {
            return !stacked &&
                (!hasRetainedControl || startsNewPaidWindow ||
                    retainedMeasuredProfile == true);
        }

        /// <summary>
        /// Rounds reach up to the next tenth of a metre and adds 0.25 m, then gives the drone 2 m
        /// more with a 10 m floor. Example: reach 12.31 gives ceil(123.1)/10 = 12.4, so target
        /// 12.65 and drone 14.65, and reach 5 gives target 5.25 and drone 10. A reach that is
        /// negative, NaN, infinite or over 26 m gives null.
        /// </summary>
        public static (double TargetLimit, double DroneLimit)? MeasuredOrdinaryEnvelope(
            double reach)
        {
            if (!Finite(reach) || reach > MaximumTargetDistanceMeters) return null;
            double target = Math.Min(
                MaximumTargetDistanceMeters, Math.Ceiling(reach * 10.0) / 10.0 + 0.25);
            double drone = Math.Max(10.0, target + 2.0);
            if (!Finite(target) || !Finite(drone) || drone > MaximumDroneDistanceMeters)
                return null;
            return (target, drone);
        }

        /// <summary>
        /// Lifts each position outward along its own direction from the origin by selectHeight + 1,
        /// then returns the larger distance from eject to either lifted point. Example: first
        /// (0,10,0) with selectHeight 2 lifts to (0,13,0), which is 13 from an eject at the origin.
        /// Gives null on non-finite input or on a position under 1 m from the origin, which is
        /// checked before normalising.
        /// </summary>
        public static double? MaximumRaisedPoseDistance(
            Vector3Snapshot eject, Vector3Snapshot first, Vector3Snapshot second,
            float selectHeight)
        {
            if (!VectorFinite(eject) || !VectorFinite(first) || !VectorFinite(second) ||
                float.IsNaN(selectHeight) || float.IsInfinity(selectHeight)) return null;
            float lengthOne = Length(first), lengthTwo = Length(second);
            if (!Finite(lengthOne) || !Finite(lengthTwo) || lengthOne < 1f || lengthTwo < 1f)
                return null;
            float height = selectHeight + 1f;
            Vector3Snapshot one = Add(first, Scale(Scale(first, 1f / lengthOne), height));
            Vector3Snapshot two = Add(second, Scale(Scale(second, 1f / lengthTwo), height));
            float distanceOne = Length(Subtract(eject, one));
            float distanceTwo = Length(Subtract(eject, two));
            if (!Finite(distanceOne) || !Finite(distanceTwo)) return null;
            return Math.Max(distanceOne, distanceTwo);
        }

        /// <summary>
        /// Returns the larger of the two single-height results, or null if either one is null.
        /// </summary>
        public static double? MaximumRaisedPoseDistance(
            Vector3Snapshot eject, Vector3Snapshot first, Vector3Snapshot second,
            float selectedModelHeight, float nativeDefaultHeight)
        {
            var selected = MaximumRaisedPoseDistance(
                eject, first, second, selectedModelHeight);
            var native = MaximumRaisedPoseDistance(
                eject, first, second, nativeDefaultHeight);
            if (!selected.HasValue || !native.HasValue) return null;
            return Math.Max(selected.Value, native.Value);
        }

        // Stepwise capped decrement with fractional retention; caller enforces the numeric drone ceiling.
        public static double ReturnClosureFraction(
            double speedMetersPerSecond, double? fixedToLiveEjectDistanceMeters,
            bool tallStationTarget = false)
        {
            // Speed must lie in 10 to 12 m/s and the eject displacement must be known and within
            // its profile's bound. Ordinary targets then get 11/20 and tall stations 2/3, and
            // everything else falls back to 1/4. Example at 11 m/s with displacement 0.002:
            // ordinary gives 0.55, tall gives 2/3, and at 0.005 the tall case drops to 0.25.
            return !tallStationTarget &&
                Finite(speedMetersPerSecond) &&
                speedMetersPerSecond >= 10.0 && speedMetersPerSecond <= 12.0 &&
                fixedToLiveEjectDistanceMeters.HasValue &&
                Finite(fixedToLiveEjectDistanceMeters.Value) &&
                fixedToLiveEjectDistanceMeters.Value <=
                    MaximumTighterReturnEjectDisplacementMeters
                ? 11d / 20d
                : tallStationTarget && Finite(speedMetersPerSecond) &&
                    speedMetersPerSecond >= 10.0 && speedMetersPerSecond <= 12.0 &&
                    fixedToLiveEjectDistanceMeters.HasValue &&
                    Finite(fixedToLiveEjectDistanceMeters.Value) &&
                    fixedToLiveEjectDistanceMeters.Value <=
                        MaximumTallStationEjectDisplacementMeters
                    ? 2d / 3d
                    : 1d / 4d;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure becomes the BlockerCode, so reordering
        /// them changes which code is reported when inputs have several problems.
        /// </summary>
        public static NativeConstructionDroneReserve Evaluate(
            NativeConstructionDroneFacts f)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            if (!f.MaximumMechaDrones.HasValue ||
                !f.NativeSpeedMetersPerSecond.HasValue ||
                !f.NativeEnergyPerMeter.HasValue ||
                !f.NativeEjectEnergyJoules.HasValue ||
                !f.NativeRepairEnergyPerTick.HasValue ||
                !f.OtherMechaPowerUpperWatts.HasValue ||
                !f.AnchorRadiusMeters.HasValue ||
                !f.MaximumTargetDistanceMeters.HasValue ||
                !f.NativePendingJumpTicks.HasValue)
                return Blocked("native_drone_cost_or_geometry_unknown");
            if (f.NativePendingJumpTicks.Value > 0)
                return Blocked("native_pending_jump_not_in_construction_tail");
            // Background costs must either exclude combat-core debits or, when budgeted recharge
            // is allowed, pass the recharge policy and fit inside OtherMechaPowerUpperWatts.
            bool combatCoreExcluded =
                NativeMechaBackgroundCostPolicy.IndependentCombatCoreDebitsExcluded(
                    f.IndependentMechaCosts);
            if (!combatCoreExcluded)
            {
                if (!f.AllowBudgetedIndependentRecharge) {
                    return Blocked("native_independent_mecha_costs_not_excluded");
                }
                var blocker = NativeMechaRechargeCostPolicy.BackgroundBlocker(
                    f.IndependentMechaCosts);
                if (blocker != null) return Blocked(blocker);
                // Reference equality ties the recharge evaluation to the exact background facts
                // just checked. An equal but separate object, or a null BoundedRechargeCosts, is
                // blocked.
                if (!ReferenceEquals(f.IndependentMechaCosts, f.BoundedRechargeCosts?.Background)) {
                    return Blocked("native_independent_cost_facts_mismatch");
                }
                var independent = NativeMechaRechargeCostPolicy.Evaluate(f.BoundedRechargeCosts);
                if (!independent.Proved) return Blocked(independent.BlockerCode);
                // Turns per-tick joules into a per-second figure at the 60-tick rate used
                // throughout this class. For example, 5 J per tick gives 300 W, which
                // OtherMechaPowerUpperWatts must cover.
                var amortized = independent.PerNativeTickEnergyUpperJoules.Value * 60.0;
                if (!Finite(amortized) ||
                    !Finite(f.OtherMechaPowerUpperWatts.Value) ||
                    f.OtherMechaPowerUpperWatts.Value < amortized)
                    return Blocked("native_independent_recharge_not_in_background_budget");
            }
            int count = f.MaximumMechaDrones.Value;
            double speed = f.NativeSpeedMetersPerSecond.Value, perMeter = f.NativeEnergyPerMeter.Value;
            double eject = f.NativeEjectEnergyJoules.Value, repair = f.NativeRepairEnergyPerTick.Value;
            double others = f.OtherMechaPowerUpperWatts.Value, anchor = f.AnchorRadiusMeters.Value;
            double target = f.MaximumTargetDistanceMeters.Value;
            // The stack and tall-station profiles exclude each other. Otherwise limits come from
            // the stack pair, then the tall-station pair, then the ordinary 26/28 m pair, in that
            // priority.
            if (f.VerticalStackTarget && f.TallStationTarget)
                return Blocked("native_drone_envelope_profiles_conflict");
            double distanceLimit = f.VerticalStackTarget
                ? MaximumVerticalStackDroneDistanceMeters
                : f.TallStationTarget
                    ? MaximumTallStationDroneDistanceMeters
                    : MaximumDroneDistanceMeters;
            double targetLimit = f.VerticalStackTarget
                ? MaximumVerticalStackTargetDistanceMeters
                : f.TallStationTarget
                    ? MaximumTallStationTargetDistanceMeters
                    : MaximumTargetDistanceMeters;
            // Applies only to ordinary profiles. The derived target limit is never below the
            // reported target, so the target check below holds for it.
            if (f.UseMeasuredOrdinaryEnvelope)
            {
                var measured = !f.VerticalStackTarget && !f.TallStationTarget
                    ? MeasuredOrdinaryEnvelope(target)
                    : null;
                if (!measured.HasValue)
                    return Blocked("native_measured_drone_envelope_unproved");
                targetLimit = measured.Value.TargetLimit;
                distanceLimit = measured.Value.DroneLimit;
            }
            double returnFraction = ReturnClosureFraction(
                speed, f.FixedToLiveEjectDistanceMeters, f.TallStationTarget);
            // Exact comparison works because ReturnClosureFraction returns this same constant
            // expression. Tall stations thus need 10 to 12 m/s and eject displacement of at most
            // 0.0029 m.
            if (f.TallStationTarget &&
                returnFraction != 2d / 3d)
                return Blocked("native_tall_station_strict_eject_or_speed_unproved");
            // Finite also rejects negatives, so costs and anchor must be non-negative. The drone
            // limit must not exceed (anchor + 2.8) / 4: 28 m needs 109.2 m of anchor, below the
            // 120 m floor, while 34 m needs 133.2 m and 48 m needs 189.2 m.
            if (count < 1 || count > 32 || !Finite(speed) || speed < 6.0 || speed > 120.0 ||
                !Finite(perMeter) || !Finite(eject) || !Finite(repair) || !Finite(others) ||
                !Finite(anchor) || anchor < 120.0 || anchor > 6000.0 || !Finite(target) ||
                target > targetLimit || distanceLimit > (anchor + 2.8) / 4.0)
                return Blocked("native_drone_finite_local_envelope_unproved");

            // Each busy continuation closes <=1 m before >=0.5 m recycles; all-at-once recall fits loiter.
            // This tall-station-only bound replays the copied ordinary update, including the current 0.5 m
            // launch and 10 m/s: it must advance at least 10/60 m, so an initial 34 m outside state needs at
            // most 204 speed-60 ticks. Preserve the current mandatory 64 ticks; route the rest through
            // the idle loiter branch plus two possible frames of eject latency and the advertised startup.
            double ticks = 64.0 + (
                f.TallStationTarget
                    ? Math.Ceiling(distanceLimit * 90.0 / speed)
                    : returnFraction > 0.25
                    ? Math.Ceiling(distanceLimit / (returnFraction * speed / 60.0))
                    : Math.Ceiling(4.0 * distanceLimit / speed * 60.0)) + 32;
            // Power bound: each drone's travel cost (speed × energy per metre) plus repair per
            // tick × 60, summed over drones, plus other mecha draw. Example: 4 drones at 12 m/s, 2
            // J/m and 1 J/tick with 100 W others gives 4·(24+60)+100 = 436 W.
            double power = count * (speed * perMeter + repair * 60.0) + others;
            // Covers the tail plus two extra ticks at /60, plus one eject per drone. With 436 W
            // and 351 ticks that is 436·353/60 ≈ 2565.1 J plus 4 ejects.
            double tailAndNext = power * (ticks + 2.0) / 60.0 + count * eject;
            // Tick example at the ordinary 28 m limit and 12 m/s: fraction 0.55 gives
            // ceil(28/0.11) = 255, so 64+255+32 = 351, while fraction 1/4 gives ceil(4·28/12·60) =
            // 560, so 656. The 7200 cap matches the largest tick count WallBudget accepts.
            if (!Finite(ticks) || ticks > 7200.0 || !Finite(power) || !Finite(tailAndNext))
                return Blocked("native_drone_tail_or_energy_bound_exceeded");
            // Every tick branch is built from Math.Ceiling and whole constants, so the cast to
            // long drops no fraction.
            return new NativeConstructionDroneReserve {
                Proved = true,
                TallStationTarget = f.TallStationTarget,
                VerticalStackTarget = f.VerticalStackTarget,
                MeasuredOrdinaryEnvelope = f.UseMeasuredOrdinaryEnvelope,
                TargetDistanceLimitMeters = targetLimit,
                DroneDistanceLimitMeters = distanceLimit,
                TailGameTicks = (long)ticks, PowerUpperWatts = power,
                TailAndNextTickEnergyJoules = tailAndNext
            };
        }

        // Copy Nova 24.6.8 stepwise approach, settle, scan/recycle, selected-model TrailRenderer, loiter.
        // Mid-flight eject needs 0.6667..<1 speed ticks; tighter measured-return outputs use 0.55.
        // Positions are local to the current fixed mecha position; do not update endpoints incrementally.
        public static bool CopiedDroneStepPreservesEnvelope(
            int stage, double speedMetersPerSecond, double anchorDisplacementMeters,
            double droneDistanceMeters, double targetDistanceMeters,
            double nextDroneDistanceMeters, bool nativeWouldRecycle = false,
            double? fixedToLiveEjectDistanceMeters = null, bool tallStationTarget = false,
            bool verticalStackTarget = false,
            double? measuredTargetLimitMeters = null,
            double? measuredDroneLimitMeters = null)
        {
            // Profile limits are chosen as in Evaluate, and conflicting flags fail rather than
            // pick one.
            if (verticalStackTarget && tallStationTarget) return false;
            double maxDrone = verticalStackTarget
                ? MaximumVerticalStackDroneDistanceMeters
                : tallStationTarget
                    ? MaximumTallStationDroneDistanceMeters
                    : MaximumDroneDistanceMeters;
            double maxTarget = verticalStackTarget
                ? MaximumVerticalStackTargetDistanceMeters
                : tallStationTarget
                    ? MaximumTallStationTargetDistanceMeters
                    : MaximumTargetDistanceMeters;
            // Measured limits are accepted only as a pair, only for ordinary profiles, and only in
            // the shape MeasuredOrdinaryEnvelope produces: target at most 26 m, drone at most 28
            // m, drone at least 10 m and at least target + 2 m.
            if (measuredTargetLimitMeters.HasValue || measuredDroneLimitMeters.HasValue)
            {
                if (tallStationTarget || verticalStackTarget ||
                    !measuredTargetLimitMeters.HasValue ||
                    !measuredDroneLimitMeters.HasValue ||
                    !Finite(measuredTargetLimitMeters.Value) ||
                    !Finite(measuredDroneLimitMeters.Value) ||
                    measuredTargetLimitMeters.Value > MaximumTargetDistanceMeters ||
                    measuredDroneLimitMeters.Value > MaximumDroneDistanceMeters ||
                    measuredDroneLimitMeters.Value < 10.0 ||
                    measuredDroneLimitMeters.Value < measuredTargetLimitMeters.Value + 2.0)
                    return false;
                maxTarget = measuredTargetLimitMeters.Value;
                maxDrone = measuredDroneLimitMeters.Value;
            }
            // Tall stations allow a quarter of the ordinary anchor drift, 0.0025 m against 0.01 m.
            double maxAnchor = tallStationTarget
                ? MaximumTallStationAnchorDisplacementMeters
                : MaximumAnchorDisplacementMeters;
            if (tallStationTarget && ReturnClosureFraction(
                    speedMetersPerSecond, fixedToLiveEjectDistanceMeters, true)
                != 2d / 3d)
                return false;
            if (stage < 1 || stage > 4 || !Finite(speedMetersPerSecond) || speedMetersPerSecond < 6.0 ||
                speedMetersPerSecond > 120.0 || !Finite(anchorDisplacementMeters) ||
                anchorDisplacementMeters > maxAnchor || !Finite(droneDistanceMeters) ||
                !Finite(targetDistanceMeters) || !Finite(nextDroneDistanceMeters) ||
                droneDistanceMeters > maxDrone || nextDroneDistanceMeters > maxDrone)
                return false;
            // Target distance is bounded only in stages 1 to 3, while stage 4 bounds only drone
            // distances.
            if (stage <= 3 && targetDistanceMeters > maxTarget) return false;
            // In stage 4, with the drone at least 0.5 m out and no recycle pending, the next
            // distance plus 0.01 m must show closure. From two ticks out it must be at most the
            // current distance minus perTick × fraction, otherwise at most 0.75 of it plus 0.04 m.
            // Example at 12 m/s and 0.55: from 5 m the next distance must be at most 4.88 m. At 30
            // m/s, from 0.8 m, it must be at most 0.63 m.
            if ((stage == 4 && droneDistanceMeters >= 0.5) && !nativeWouldRecycle) {
                double closureFraction = ReturnClosureFraction(
                    speedMetersPerSecond, fixedToLiveEjectDistanceMeters, tallStationTarget);
                double perTick = speedMetersPerSecond / 60.0;
                bool twoTicksOut = droneDistanceMeters >= 2 * perTick;
                double progress = twoTicksOut ? droneDistanceMeters : 0.75 * droneDistanceMeters;
                if (twoTicksOut
                        ? nextDroneDistanceMeters + MaximumAnchorDisplacementMeters >
                            progress - perTick * closureFraction
                        : nextDroneDistanceMeters + MaximumAnchorDisplacementMeters > progress + 0.04)
                    return false;
            }
            return true;
        }

        // Eject is fixed before physics; one fixed frame turns saved control/progress into new mecha position.
        public static UniversalPositionSnapshot PredictCopiedOrdinaryStep(
            NativeConstructionDroneMotionFacts f)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            // Progress must lie in 0 to 1 because Finite also rejects negatives. Coordinates may
            // be negative, since PositionFinite and VectorFinite check only NaN and infinity.
            if (f.Stage < 1 || f.Stage > 4 || !Finite(f.SpeedMetersPerSecond) ||
                f.SpeedMetersPerSecond < 6 || f.SpeedMetersPerSecond > 120 ||
                !PositionFinite(f.Position) || !VectorFinite(f.Target) ||
                !VectorFinite(f.Initial) || !VectorFinite(f.Eject) ||
                !Finite(f.Progress) || f.Progress > 1f)
                return null;
            if (f.Stage == 1)
            {
                // Stage 1 advances progress by 1/60 of a rate, speed × 0.35 clamped to 1 to 3. At
                // 6 m/s the rate is 2.1, so each tick adds 0.035, and from about 8.57 m/s up the
                // rate stays at 3.
                float p = Math.Min(1f, f.Progress + (1f / 60f) *
                    Math.Max(1f, Math.Min(3f, f.SpeedMetersPerSecond * .35f)));
                // Cubic ease-out, so p = 0.5 moves the point 0.875 of the way from Eject to
                // Initial.
                float t = 1f - (1f - p) * (1f - p) * (1f - p);
                Vector3Snapshot v = Add(f.Eject, Scale(Subtract(f.Initial, f.Eject), t));
                return new UniversalPositionSnapshot { X = v.X, Y = v.Y, Z = v.Z };
            }
            // Stage 3 holds position, and stages 2 and 4 continue into the approach step below.
            if (f.Stage == 3) return CopyPosition(f.Position);
            var pos = new Vector3Snapshot {
                X = (float)f.Position.X, Y = (float)f.Position.Y, Z = (float)f.Position.Z
            };
            var to = Subtract(f.Target, pos);
            float distance = Length(to);
            // Within 0.5 m of the target the position holds, the same threshold
            // CopiedStepWouldNativeRecycle uses.
            if (distance < 0.5f) return CopyPosition(f.Position);
            // Share of the remaining vector covered this tick, capped at 1 so the direction step
            // cannot pass the target. At 12 m/s and 10 m away that is 0.2/10 = 0.02.
            float move = Math.Min(
                1f, f.SpeedMetersPerSecond * (1f / 60f) / distance);
            float currentDistance = Length(pos);
            // Radial change: the gap between the target's and the current distance from the
            // origin, spread over the estimated arrival time (at least 1/30 s), for one tick.
            // Example: radii 100 and 110, distance 10 at 12 m/s gives 10/0.833/60 = 0.2 m.
            float desired = (Length(f.Target) - currentDistance) /
                Math.Max(distance / f.SpeedMetersPerSecond, 0.03333333f) *
                (1f / 60f);
            var delta = Scale(to, move);
            double x = f.Position.X + delta.X, y = f.Position.Y + delta.Y, z = f.Position.Z + delta.Z;
            // The stepped point is rescaled to radius currentDistance + desired, so travel sets
            // only the direction. A point within 0.00001 of the origin has no direction and gives
            // null.
            double magnitude = Math.Sqrt(x * x + y * y + z * z);
            if (magnitude < 0.00001f) return null;
            float nextRadius = currentDistance + desired;
            var value = new UniversalPositionSnapshot {
                X = x / magnitude * nextRadius,
                Y = y / magnitude * nextRadius,
                Z = z / magnitude * nextRadius
            };
            return PositionFinite(value) ? value : null;
        }

        /// <summary>
        /// True only in stage 4 within 0.5 m of the target, where PredictCopiedOrdinaryStep holds
        /// position. Passed as nativeWouldRecycle, it skips the stage-4 closure check in
        /// CopiedDroneStepPreservesEnvelope.
        /// </summary>
        public static bool CopiedStepWouldNativeRecycle(
            NativeConstructionDroneMotionFacts f)
        {
            if (f.Stage != 4 || !PositionFinite(f.Position) || !VectorFinite(f.Target)) return false;
            var to = new Vector3Snapshot {
                X = f.Target.X - (float)f.Position.X,
                Y = f.Target.Y - (float)f.Position.Y,
                Z = f.Target.Z - (float)f.Position.Z
            };
            return Length(to) < 0.5f;
        }

        /// <summary>
        /// Every input must be present, finite and non-negative, available core must be positive
        /// and cover the tail, and loaded energy must cover floor plus tail. Example: floor 500 and
        /// tail 2000 need loaded ≥ 2500 and available ≥ 2000.
        /// </summary>
        public static bool CanFundNativeTail(
            double? availableCoreJoules, double? loadedJoules,
            double? returnFloorJoules, double? tailJoules)
        {
            if (!availableCoreJoules.HasValue || !loadedJoules.HasValue ||
                !returnFloorJoules.HasValue || !tailJoules.HasValue ||
                !Finite(availableCoreJoules.Value) || !Finite(loadedJoules.Value) ||
                !Finite(returnFloorJoules.Value) || !Finite(tailJoules.Value)) return false;
            double required = returnFloorJoules.Value + tailJoules.Value;
            return Finite(required) && availableCoreJoules > 0.0 &&
                availableCoreJoules >= tailJoules && loadedJoules >= required;
        }

        private static bool PositionFinite(UniversalPositionSnapshot p)
        {
            return p != null && !double.IsNaN(p.X) && !double.IsInfinity(p.X) &&
                !double.IsNaN(p.Y) && !double.IsInfinity(p.Y) && !double.IsNaN(p.Z) &&
                !double.IsInfinity(p.Z);
        }

        private static UniversalPositionSnapshot CopyPosition(UniversalPositionSnapshot p)
        {
            return new UniversalPositionSnapshot { X = p.X, Y = p.Y, Z = p.Z };
        }

        private static bool VectorFinite(Vector3Snapshot v)
        {
            return v != null && !float.IsNaN(v.X) && !float.IsInfinity(v.X) &&
                !float.IsNaN(v.Y) && !float.IsInfinity(v.Y) && !float.IsNaN(v.Z) &&
                !float.IsInfinity(v.Z);
        }

        /// <summary>
        /// Squares are taken in float and only the square root runs in double before narrowing
        /// back, so results carry float precision.
        /// </summary>
        private static float Length(Vector3Snapshot v)
        {
            return (float)Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        }

        private static Vector3Snapshot Add(Vector3Snapshot a, Vector3Snapshot b)
        {
            return new Vector3Snapshot { X = a.X + b.X, Y = a.Y + b.Y, Z = a.Z + b.Z };
        }

        private static Vector3Snapshot Subtract(Vector3Snapshot a, Vector3Snapshot b)
        {
            return new Vector3Snapshot { X = a.X - b.X, Y = a.Y - b.Y, Z = a.Z - b.Z };
        }

        private static Vector3Snapshot Scale(Vector3Snapshot a, float s)
        {
            return new Vector3Snapshot { X = a.X * s, Y = a.Y * s, Z = a.Z * s };
        }

        /// <summary>
        /// Also rejects negative values, so every check through this helper doubles as a
        /// non-negativity test.
        /// </summary>
        private static bool Finite(double x)
        {
            return !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0.0;
        }

        /// <summary>
        /// Only BlockerCode is set, so Proved stays false and every bound stays zero.
        /// </summary>
        private static NativeConstructionDroneReserve Blocked(string code)
        {
            return new NativeConstructionDroneReserve { BlockerCode = code };
        }
    }
}
