using System;
using Norretro.Contracts.Celestial;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// Prove the ordinary Construction toolbox can fund and finish every drone's tail. The envelope is
/// 26 m target / 28 m drone distance, 33/34 m for the tall-station profile and 46/48 m for the
/// vertical-stack profile. The tail covers a native spawn, the return flight at the selected
/// closure fraction of one speed/60 interval, and fixed reserve ticks, with eject energy per drone.
/// </summary>
public static class NativeConstructionDroneReservePolicy
{
    public const double MaximumTargetDistanceMeters = 26.0;
    public const double MaximumDroneDistanceMeters = 28.0;
    /// <summary>
    /// Also added as slack to the next distance in every stage-4 closure test, including under the
    /// tall-station and vertical-stack profiles.
    /// </summary>
    public const double MaximumAnchorDisplacementMeters = 0.01;
    // Float rounding in the copied realized-pose test can exceed the old 0.01 m margin while the
    // independent fixed-pose proof is still comfortably inside it.
    public const double MaximumTighterReturnEjectDisplacementMeters = 0.0109;
    /// <summary>Tall-station scaffold contact; still below the 48 m profile.</summary>
    public const double MaximumTallStationTargetDistanceMeters = 33.0;
    /// <summary>Adds only the stage-1..4 contact radii to the 33 m motion envelope.</summary>
    public const double MaximumTallStationDroneDistanceMeters = 34.0;
    /// <summary>Fixed pad pose versus the tall platform-level eject, not a ground-facing distance.</summary>
    public const double MaximumTallStationAnchorDisplacementMeters = 0.0025;
    /// <summary>
    /// The 2/3 return fraction requires the live eject to be within this distance of the fixed
    /// pose.
    /// </summary>
    public const double MaximumTallStationEjectDisplacementMeters = 0.0029;

    /// <summary>Only an explicit vertical-stack capture widens the ordinary 26/28 m envelope.</summary>
    public const double MaximumVerticalStackTargetDistanceMeters = 46.0;
    public const double MaximumVerticalStackDroneDistanceMeters = 48.0;

    /// <summary>
    /// Fraction of one current-speed native interval by which the return to the fixed pose must
    /// close: 2/3 for a tall station at 10-12 m/s with a strict eject displacement, 0.55 for an
    /// ordinary target at 10-12 m/s with the tighter eject displacement, otherwise 0.25.
    /// </summary>
    public static double ReturnClosureFraction(
        double speedMetersPerSecond,
        double? fixedToLiveEjectDistanceMeters,
        bool tallStationTarget = false)
    {
        // A tall station that fails the strict speed or eject test gets 0.25, which both Evaluate
        // and the step check then reject. A null eject distance always falls back to 0.25.
        return tallStationTarget
            && Finite(speedMetersPerSecond) && speedMetersPerSecond >= 10.0 && speedMetersPerSecond <= 12.0
            && fixedToLiveEjectDistanceMeters.HasValue && Finite(fixedToLiveEjectDistanceMeters.Value)
            && fixedToLiveEjectDistanceMeters.Value <= MaximumTallStationEjectDisplacementMeters
            ? 2.0 / 3.0
            : tallStationTarget
                ? 0.25
                : Finite(speedMetersPerSecond) && speedMetersPerSecond >= 10.0
                  && speedMetersPerSecond <= 12.0
                  && fixedToLiveEjectDistanceMeters.HasValue && Finite(fixedToLiveEjectDistanceMeters.Value)
                  && fixedToLiveEjectDistanceMeters.Value <= MaximumTighterReturnEjectDisplacementMeters
                ? 0.55
                : 0.25;
    }

    public static NativeConstructionDroneReserve Evaluate(NativeConstructionDroneFacts f)
    {
        if (f is null) throw new ArgumentNullException(nameof(f));
        // FixedToLiveEjectDistanceMeters is optional. The other nine values must all be present,
        // or control reaches the final unknown blocker.
        if (f.MaximumMechaDrones.HasValue && f.NativeSpeedMetersPerSecond.HasValue
            && f.NativeEnergyPerMeter.HasValue && f.NativeEjectEnergyJoules.HasValue
            && f.NativeRepairEnergyPerTick.HasValue && f.OtherMechaPowerUpperWatts.HasValue
            && f.AnchorRadiusMeters.HasValue && f.MaximumTargetDistanceMeters.HasValue
            && f.NativePendingJumpTicks.HasValue)
        {
            var count = f.MaximumMechaDrones.Value;
            var speed = f.NativeSpeedMetersPerSecond.Value;
            var perMeter = f.NativeEnergyPerMeter.Value;
            var eject = f.NativeEjectEnergyJoules.Value;
            var persistent = f.NativeRepairEnergyPerTick.Value;
            var otherPower = f.OtherMechaPowerUpperWatts.Value;
            var radius = f.AnchorRadiusMeters.Value;
            var targetDistance = f.MaximumTargetDistanceMeters.Value;
            var pendingJump = f.NativePendingJumpTicks.Value;
            // Only a positive pending jump blocks; zero or a negative count passes.
            if (pendingJump > 0) return Blocked("native_pending_jump_not_in_construction_tail");
            var funded = NativeMechaBackgroundCostPolicy
                .IndependentCombatCoreDebitsExcluded(f.IndependentMechaCosts);
            // If background costs are not excluded, independent recharge is admitted only through
            // the bounded recharge profile.
            if (!funded && f.AllowBudgetedIndependentRecharge)
            {
                var blocker = NativeMechaRechargeCostPolicy.BackgroundBlocker(
                    f.IndependentMechaCosts);
                if (blocker is not null) return Blocked(blocker);
                // A budgeted profile that admitted an immature exact-cost companion cannot then
                // reserve independent recharge by substituting a different zero cost object.
                if (!ReferenceEquals(f.IndependentMechaCosts, f.BoundedRechargeCosts?.Background))
                    return Blocked("native_independent_cost_facts_mismatch");
                var recharge = NativeMechaRechargeCostPolicy.Evaluate(f.BoundedRechargeCosts);
                if (!recharge.Proved) return Blocked(recharge.BlockerCode);
                // Converts the per-tick recharge bound to watts. Example: 500 J per tick needs
                // OtherMechaPowerUpperWatts of at least 30000 W.
                var rechargeSixtyTicks = recharge.PerNativeTickEnergyUpperJoules!.Value * 60.0;
                if (!Finite(rechargeSixtyTicks) || !Finite(otherPower)
                    || otherPower < rechargeSixtyTicks)
                    return Blocked("native_independent_recharge_not_in_background_budget");
            }
            else if (!funded)
                return Blocked("native_independent_mecha_costs_not_excluded");
            if (f.VerticalStackTarget && f.TallStationTarget)
                return Blocked("native_drone_envelope_profiles_conflict");
                // The drone envelope is 28, 34 or 48 m. The later rule droneMax <= (radius + 2.8)
                // / 4 means 48 m needs an anchor radius of at least 189.2 m and 34 m needs at
                // least 133.2 m.
                var droneMax = f.VerticalStackTarget ? MaximumVerticalStackDroneDistanceMeters
                    : f.TallStationTarget ? MaximumTallStationDroneDistanceMeters
                    : MaximumDroneDistanceMeters;
                var targetMax = f.VerticalStackTarget ? MaximumVerticalStackTargetDistanceMeters
                    : f.TallStationTarget ? MaximumTallStationTargetDistanceMeters
                    : MaximumTargetDistanceMeters;
                // Ordinary and vertical-stack profiles may get 0.55 or 0.25. A tall station must
                // reach 2/3 or it is blocked just below.
                var returnFraction = ReturnClosureFraction(
                    speed,
                    f.FixedToLiveEjectDistanceMeters,
                    f.TallStationTarget);
                // A tall station is admitted only with the strict eject and speed profile.
                if (f.TallStationTarget && returnFraction != 2.0 / 3.0)
                    return Blocked("native_tall_station_strict_eject_or_speed_unproved");
                // A drone count above 32 is blocked rather than treated as an unbounded native
                // population.
                if (count < 1 || count > 32 || !Finite(speed) || speed < 6.0 || speed > 120.0
                    || !Finite(perMeter) || !Finite(eject)
                    || !Finite(persistent) || !Finite(otherPower) || !Finite(radius) || radius < 120.0
                    || radius > 6000.0 || !Finite(targetDistance) || targetDistance > targetMax
                    || droneMax > (radius + 2.8) / 4.0)
                    return Blocked("native_drone_finite_local_envelope_unproved");
                // Fixed reserve ticks around the return flight; a tall target reserves 90/v per
                // metre of the drone envelope.
                var tailTicks = 64.0
                    + (f.TallStationTarget ? Math.Ceiling(droneMax * 90.0 / speed)
                        : returnFraction > 0.25 ? Math.Ceiling(droneMax / (returnFraction * speed / 60.0))
                        : Math.Ceiling(4.0 * droneMax / speed * 60.0))
                    + 32.0;
                // Tail example: ordinary at 10 m/s with fraction 0.55 gives 64 + Ceiling(28 /
                // (0.55 * 10 / 60)) + 32 = 402 ticks. At 8 m/s with 0.25 it gives 64 + 840 + 32 =
                // 936. Power example: 10 drones at 10 m/s, 2 J/m, 5 J/tick repair and 1000 W other
                // give 10 * (20 + 300) + 1000 = 4200 W.
                var power = count * (speed * perMeter + persistent * 60.0) + otherPower;
                // Two additional native intervals cover the unknown phase of this bridge sample,
                // and every drone may still need its eject energy.
                var tailPlusNextTick = power * (tailTicks + 2.0) / 60.0 + count * eject;
                // A tail above 7200 ticks blocks, so the checked cast below cannot overflow.
                // Example: 4200 W over 402 + 2 ticks is 28280 J, plus 100 J eject per drone gives
                // 29280 J.
                if (!Finite(tailTicks) || tailTicks > 7200.0 || !Finite(power) || !Finite(tailPlusNextTick))
                    return Blocked("native_drone_tail_or_energy_bound_exceeded");
                return new NativeConstructionDroneReserve
                {
                    Proved = true, TallStationTarget = f.TallStationTarget,
                    VerticalStackTarget = f.VerticalStackTarget,
                    TailGameTicks = checked((long)tailTicks),
                    PowerUpperWatts = power,
                    TailAndNextTickEnergyJoules = tailPlusNextTick,
                };
        }
        // Reached only when a required fact is null.
        return Blocked("native_drone_cost_or_geometry_unknown");
    }

    /// <summary>
    /// Whether a copied native drone step stays inside the selected envelope. Once the bounds hold,
    /// stages 1-3, a stage-4 drone within 0.5 m and a recycled drone are accepted; an approaching
    /// stage-4 drone must close by the return fraction of one speed/60 interval, or near the anchor
    /// stay within 0.75 of its distance plus 0.04 m.
    /// </summary>
    public static bool CopiedDroneStepPreservesEnvelope(
        int stage,
        double speedMetersPerSecond,
        double anchorDisplacementMeters,
        double droneDistanceMeters,
        double targetDistanceMeters,
        double nextDroneDistanceMeters,
        bool nativeWouldRecycle = false,
        double? fixedToLiveEjectDistanceMeters = null,
        bool tallStationTarget = false,
        bool verticalStackTarget = false)
    {
        // These profiles are mutually exclusive. Reject programmatic misuse rather than widening
        // either envelope with a max() that would obscure an inconsistent caller.
        if (verticalStackTarget && tallStationTarget) return false;
        // The vertical-stack profile widens distances but keeps the ordinary 0.01 m anchor limit
        // below.
        var droneMax = verticalStackTarget ? MaximumVerticalStackDroneDistanceMeters
            : tallStationTarget ? MaximumTallStationDroneDistanceMeters : MaximumDroneDistanceMeters;
        var targetMax = verticalStackTarget ? MaximumVerticalStackTargetDistanceMeters
            : tallStationTarget ? MaximumTallStationTargetDistanceMeters : MaximumTargetDistanceMeters;
        var anchorMax = tallStationTarget ? MaximumTallStationAnchorDisplacementMeters
            : MaximumAnchorDisplacementMeters;
        // The tall-station profile rejects every step unless the strict 2/3 return fraction holds.
        if (tallStationTarget && ReturnClosureFraction(
                speedMetersPerSecond, fixedToLiveEjectDistanceMeters, true)
            != 2.0 / 3.0)
            return false;
        if (stage < 1 || stage > 4 || !Finite(speedMetersPerSecond)
            || speedMetersPerSecond < 6.0 || speedMetersPerSecond > 120.0
            || !Finite(anchorDisplacementMeters) || anchorDisplacementMeters > anchorMax
            || !Finite(droneDistanceMeters) || !Finite(targetDistanceMeters)
            || !Finite(nextDroneDistanceMeters) || droneDistanceMeters > droneMax
            || nextDroneDistanceMeters > droneMax)
            return false;
        // The target distance is bounded only for stages 1-3. A stage-4 drone is judged by its own
        // closing distance.
        if (stage <= 3 && targetDistanceMeters > targetMax) return false;
        // Stages 1-3, a stage-4 drone already inside 0.5 m, and a recycling drone are accepted
        // once the bounds above hold.
        if ((stage != 4 || droneDistanceMeters < 0.5) || nativeWouldRecycle) return true;
        var interval = speedMetersPerSecond / 60.0;
        // Example: at 12 m/s the interval is 0.2 m, so a drone at 10 m with fraction 0.55 must
        // reach 9.88 m or less. The 0.75 branch is reachable only above 15 m/s, where two
        // intervals exceed 0.5 m.
        var bound = droneDistanceMeters >= 2.0 * interval
            ? droneDistanceMeters - interval * ReturnClosureFraction(
                speedMetersPerSecond, fixedToLiveEjectDistanceMeters, tallStationTarget)
            : 0.75 * droneDistanceMeters + 0.04;
        // The ordinary 0.01 m anchor slack applies under every profile.
        return nextDroneDistanceMeters + MaximumAnchorDisplacementMeters <= bound;
    }

    /// <summary>
    /// Predict the next position of an ordinary native drone step in single precision. Stage 1
    /// eases from the eject pose toward the initial pose, stage 3 holds its position, and stages 2
    /// and 4 move one speed interval toward the target and rescale to the interpolated radius.
    /// Returns null when input or result is not finite. The caller must abstain when the stage-4
    /// recycle condition holds.
    /// </summary>
    public static UniversalPositionSnapshot PredictCopiedOrdinaryStep(
        NativeConstructionDroneMotionFacts f)
    {
        if (f is null) throw new ArgumentNullException(nameof(f));
        // Finite rejects negatives, so a negative progress or speed returns null, as does progress
        // above 1.
        if (f.Stage < 1 || f.Stage > 4 || !Finite(f.SpeedMetersPerSecond)
            || f.SpeedMetersPerSecond < 6f || f.SpeedMetersPerSecond > 120f
            || !PositionFinite(f.Position) || !VectorFinite(f.Target)
            || !VectorFinite(f.Initial) || !VectorFinite(f.Eject)
            || !Finite(f.Progress) || f.Progress > 1f) return null;
        if (f.Stage == 1)
        {
            // Progress advances by one interval of Clamp(speed * 0.35, 1, 3), is eased as
            // 1 - (1 - p)^3 and lerps from Eject toward Initial; the target is ignored.
            var progress = Math.Min(1f, f.Progress + 0.016666668f
                * Math.Max(1f, Math.Min(3f, f.SpeedMetersPerSecond * 0.35f)));
            // Example: progress 0.5 eases to 1 - 0.5^3 = 0.875. At 10 m/s the per-step advance is
            // 3 / 60, because speed * 0.35 is clamped to 3.
            var complement = 1f - progress;
            var easedProgress = 1f - complement * complement * complement;
            // The stage-1 result ignores the current position and is computed in single precision.
            var unadjusted = Add(f.Eject, Scale(Subtract(f.Initial, f.Eject), easedProgress));
            return new UniversalPositionSnapshot { X = unadjusted.X, Y = unadjusted.Y, Z = unadjusted.Z };
        }
        if (f.Stage == 3)
        {
            // Stage 3 holds its position for this step.
            return CopyPosition(f.Position);
        }
        // Narrowing to float reproduces single-precision native arithmetic, including its rounding
        // at large coordinates.
        var shipPosition = new Vector3Snapshot
        {
            X = (float)f.Position.X, Y = (float)f.Position.Y, Z = (float)f.Position.Z,
        };
        var toTarget = Subtract(f.Target, shipPosition);
        var distance = Length(toTarget);
        // Inside 0.5 m a stage-2 or stage-4 drone is predicted not to move. A stage-4 drone in
        // that range is the recycle case the caller must handle.
        if (distance < 0.5f) return CopyPosition(f.Position);
        // Clamped to 1 so the step never overshoots the target.
        var step = Math.Min(1f, f.SpeedMetersPerSecond * 0.016666668f / distance);
        // The start and target magnitudes are computed separately, their difference is divided by
        // (distance / speed) and multiplied by the interval. Reproduce those expression roundings
        // instead of deriving the radius from the already-moved vector.
        var shipRadius = Length(shipPosition);
        // The time divisor is floored at two intervals. Example: 1 m at 60 m/s gives 0.0167 s,
        // raised to 0.0333 s, so only half the radius gap is applied this step.
        var targetRadiusDelta = (Length(f.Target) - shipRadius)
            / Math.Max(distance / f.SpeedMetersPerSecond, 0.03333333f) * 0.016666668f;
        var scaledDirection = Scale(toTarget, step);
        // The float step is added to the double position, so the move is applied in double
        // precision.
        var x = f.Position.X + scaledDirection.X;
        var y = f.Position.Y + scaledDirection.Y;
        var z = f.Position.Z + scaledDirection.Z;
        var magnitude = Math.Sqrt(x * x + y * y + z * z);
        // A step ending at the origin has no direction to rescale.
        if (magnitude < 0.00001f) return null;
        // The radius comes from the pre-move ship radius, not from the moved vector's length.
        var radius = shipRadius + targetRadiusDelta;
        var predicted = new UniversalPositionSnapshot
        {
            X = x / magnitude * radius, Y = y / magnitude * radius, Z = z / magnitude * radius,
        };
        return PositionFinite(predicted) ? predicted : null;
    }

    /// <summary>True when a stage-4 drone is within the 0.5 m capture distance of its target.</summary>
    public static bool CopiedStepWouldNativeRecycle(NativeConstructionDroneMotionFacts f) =>
        f.Stage == 4 && PositionFinite(f.Position) && VectorFinite(f.Target)
        && Length(new Vector3Snapshot
        {
            X = f.Target.X - (float)f.Position.X,
            Y = f.Target.Y - (float)f.Position.Y,
            Z = f.Target.Z - (float)f.Position.Z,
        }) < 0.5f;

    /// <summary>
    /// Whether exact live samples can fund the full reserved tail on top of the return floor. This
    /// is a static per-sample proof.
    /// </summary>
    public static bool CanFundNativeTail(
        double? availableCoreJoules,
        double? loadedJoules,
        double? returnFloorJoules,
        double? tailJoules)
    {
        // Any missing, non-finite or negative input fails.
        if (!availableCoreJoules.HasValue || !loadedJoules.HasValue
            || !returnFloorJoules.HasValue || !tailJoules.HasValue
            || !Finite(availableCoreJoules.Value) || !Finite(loadedJoules.Value)
            || !Finite(returnFloorJoules.Value) || !Finite(tailJoules.Value)) return false;
        var required = returnFloorJoules.Value + tailJoules.Value;
        // Core energy must be positive and cover the tail alone, while loaded energy covers floor
        // plus tail. Example: a 5000 J floor and a 29280 J tail need at least 34280 J loaded.
        return Finite(required) && availableCoreJoules.Value > 0.0
            && availableCoreJoules.Value >= tailJoules.Value && loadedJoules.Value >= required;
    }

    /// <summary>
    /// Unlike Finite, this accepts negative coordinates.
    /// </summary>
    private static bool PositionFinite(UniversalPositionSnapshot p) =>
        p is not null && !double.IsNaN(p.X) && !double.IsInfinity(p.X)
        && !double.IsNaN(p.Y) && !double.IsInfinity(p.Y)
        && !double.IsNaN(p.Z) && !double.IsInfinity(p.Z);

    private static UniversalPositionSnapshot CopyPosition(UniversalPositionSnapshot p) =>
        new UniversalPositionSnapshot { X = p.X, Y = p.Y, Z = p.Z };

    private static bool VectorFinite(Vector3Snapshot v) =>
        v is not null && !float.IsNaN(v.X) && !float.IsInfinity(v.X)
        && !float.IsNaN(v.Y) && !float.IsInfinity(v.Y)
        && !float.IsNaN(v.Z) && !float.IsInfinity(v.Z);

    /// <summary>
    /// Squares and their sum are taken in float, so large components can overflow to infinity
    /// before the square root.
    /// </summary>
    private static float Length(Vector3Snapshot v) =>
        (float)Math.Sqrt((double)(v.X * v.X + v.Y * v.Y + v.Z * v.Z));
    private static Vector3Snapshot Add(Vector3Snapshot a, Vector3Snapshot b) =>
        new Vector3Snapshot { X = a.X + b.X, Y = a.Y + b.Y, Z = a.Z + b.Z };
    private static Vector3Snapshot Subtract(Vector3Snapshot a, Vector3Snapshot b) =>
        new Vector3Snapshot { X = a.X - b.X, Y = a.Y - b.Y, Z = a.Z - b.Z };
    private static Vector3Snapshot Scale(Vector3Snapshot a, float s) =>
        new Vector3Snapshot { X = a.X * s, Y = a.Y * s, Z = a.Z * s };

    /// <summary>
    /// Also rejects negatives. Every speed, energy and distance passed through it must be zero or
    /// more.
    /// </summary>
    private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0.0;
    private static NativeConstructionDroneReserve Blocked(string code) =>
        new NativeConstructionDroneReserve { BlockerCode = code };
}
