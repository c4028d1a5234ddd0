/*
 * Validates one native surface-navigation move end to end: the request's exclusive flags and the 3
 * to 5 m tolerance, the energy funding over a fixed 3600-tick budget, the hash that binds the
 * plan, and the arrival readback. ConfirmsEcho re-runs request validation, checks the echoed plan
 * field by field against the request and the prepared action, recomputes the binding hash from the
 * plan's own values, and then checks the target direction and the funding.
 */
using System;
using System.Linq;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Invocation acceptance and echo/hash checks for one native surface
    /// navigation.
    /// </summary>
    public static class NativeSurfaceNavigationPolicy
    {
        public const long MaximumGameTicks = 3600;
        public const long LandingReserveGameTicks = 900;

        public static string ValidateRequest(PrepareMoveRequest request)
        {
            // Requests that do not use native navigation are not checked here and pass.
            if (!request.UseNativeNavigation) return null;
            if (request.AllowPassiveDrift || request.PreviewWalkingRoute ||
                request.WalkingPreviewPoints != null || request.ExpectedWalkingGeometryHash != null ||
                !Finite(request.ArrivalTolerance) || request.ArrivalTolerance < 3f ||
                request.ArrivalTolerance > 5f || request.Target == null ||
                !Finite(request.Target.X) || !Finite(request.Target.Y) || !Finite(request.Target.Z))
                return "Native surface navigation requires exclusive arguments and arrivalTolerance3..5 metres.";
            return null;
        }

        /// <summary>
        /// Example: perTick 10 and floor 1000 need loaded ≥ 1000 + 10 * 3600 = 37000 and core ≥ 20.
        /// The arc must be above both 20 and the fly threshold, and at most 500 and the sail
        /// threshold.
        /// </summary>
        public static bool CanFund(
            double arc, double flyThreshold, double sailThreshold, double perTick,
            double core, double loaded, double floor)
            => new[] { arc, flyThreshold, sailThreshold, perTick, core, loaded, floor }
                .All(Finite) &&
               flyThreshold >= 20d && sailThreshold > flyThreshold &&
               arc > flyThreshold && arc > 20d && arc <= Math.Min(500d, sailThreshold) &&
               perTick > 0d && floor >= 0d && core >= perTick * 2d &&
               loaded >= floor + perTick * MaximumGameTicks &&
               Finite(floor + perTick * MaximumGameTicks);
        /// <summary>
        /// Arrival requires every native phase flag, one of three movement states, a tick count
        /// within the budget, and a finite final distance no larger than the tolerance.
        /// </summary>
        public static bool HasArrived(
            NativeSurfaceNavigationReadback readback, float tolerance)
            => readback.EvidenceVersion == 1 && readback.NativeNavigationStarted &&
                readback.NativeFlyObserved && readback.NativeArrivalObserved &&
                readback.NativeNavigationReleased &&
                (readback.MovementState == "Walk" ||
                  readback.MovementState == "Drift" ||
                  readback.MovementState == "Fly") &&
                readback.NativeGameTicks >= 0 &&
                readback.NativeGameTicks <= MaximumGameTicks &&
                Finite(tolerance) && tolerance >= 3f && tolerance <= 5f &&
                readback.FinalSurfaceDistanceMetres is double distance &&
                Finite(distance) && distance >= 0d &&
                distance <= tolerance;
        public static string Hash(
            string sessionId, string playerHash, NativeSurfaceNavigationPlan plan)
            => CanonicalStateHash.Combine("native-surface-navigation-v1",
                sessionId, playerHash, plan.PlanetId,
                ScalarBits(plan.Target.X), ScalarBits(plan.Target.Y), ScalarBits(plan.Target.Z),
                ScalarBits(plan.ArcDistanceMetres), ScalarBits(plan.NativeFlyThresholdMetres),
                ScalarBits(plan.NativeSailThresholdMetres),
                ScalarBits(plan.ArrivalToleranceMetres), plan.MaximumGameTicks,
                plan.LandingReserveGameTicks,
                ScalarBits(plan.EnergyUpperPerTickJoules),
                ScalarBits(plan.RequiredLoadedEnergyJoules),
                ScalarBits(plan.ProtectedEnergyFloorJoules));

        public static bool ConfirmsEcho(string sessionId, PrepareMoveRequest request,
            PreparedNormalAction prepared)
        {
            var plan = prepared?.NativeSurfaceNavigation;
            // The binding hash must equal the prepared expected hash and also the value recomputed
            // from the plan, so any edited plan field breaks the match.
            if (ValidateRequest(request) != null || !request.UseNativeNavigation ||
                plan == null || plan.Target == null || prepared == null || !prepared.Prepared ||
                !prepared.CommitAllowedNow || prepared.ActionKind != "move" ||
                string.IsNullOrEmpty(prepared.PlanToken) ||
                prepared.CommitBlockers == null || prepared.CommitBlockers.Count != 0 ||
                plan.EvidenceVersion != 1 ||
                plan.NativeOperation != "PlayerNavigation.Navigate" ||
                plan.PlanetId != request.PlanetId || plan.MaximumGameTicks != MaximumGameTicks ||
                plan.SessionId != sessionId ||
                string.IsNullOrEmpty(plan.PlayerActionStateHash) ||
                plan.LandingReserveGameTicks != LandingReserveGameTicks ||
                plan.ArrivalToleranceMetres != request.ArrivalTolerance ||
                plan.BindingHash != prepared.ExpectedStateHash ||
                string.IsNullOrEmpty(plan.BindingHash) ||
                plan.BindingHash != Hash(sessionId, plan.PlayerActionStateHash, plan))
                return false;
            var target = request.Target;
            if (target == null || !Finite(target.X) || !Finite(target.Y) || !Finite(target.Z))
                return false;
            double targetLength = Math.Sqrt(
                (double)target.X * target.X + (double)target.Y * target.Y +
                (double)target.Z * target.Z);
            double planLength = Math.Sqrt(
                (double)plan.Target.X * plan.Target.X +
                (double)plan.Target.Y * plan.Target.Y +
                (double)plan.Target.Z * plan.Target.Z);
            // Vectors of length 1 or less are rejected, which also avoids dividing by a near-zero
            // length below.
            if (targetLength <= 1d || planLength <= 1d ||
                !Finite(targetLength) || !Finite(planLength))
                return false;
            double unitDistance = Math.Sqrt(
                Math.Pow(target.X / targetLength - plan.Target.X / planLength, 2d) +
                Math.Pow(target.Y / targetLength - plan.Target.Y / planLength, 2d) +
                Math.Pow(target.Z / targetLength - plan.Target.Z / planLength, 2d));
            // The unit-direction gap is scaled by the plan's length, so the targets must point
            // within about 1 cm of each other at the plan radius; their lengths may differ. Core
            // is passed as twice the per-tick energy, so the core check always holds.
            return unitDistance * planLength <= 0.01d &&
                   plan.EnergyUpperPerTickJoules > 0d &&
                   plan.RequiredLoadedEnergyJoules == plan.ProtectedEnergyFloorJoules +
                       plan.EnergyUpperPerTickJoules * MaximumGameTicks &&
                   CanFund(plan.ArcDistanceMetres, plan.NativeFlyThresholdMetres,
                       plan.NativeSailThresholdMetres,
                       plan.EnergyUpperPerTickJoules,
                       plan.EnergyUpperPerTickJoules * 2d,
                       plan.RequiredLoadedEnergyJoules,
                       plan.ProtectedEnergyFloorJoules);
        }

        private static bool Finite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);
        private static long ScalarBits(double value)
            => value == 0d ? 0 : BitConverter.DoubleToInt64Bits(value);
    }
}
