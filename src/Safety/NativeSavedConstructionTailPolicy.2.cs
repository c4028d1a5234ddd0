/*
 * Holds the limits for the tail of a saved construction-drone return and two checks built on them.
 * StableReturnFitsRemaining asks whether a stable return fits the remaining tick budget.
 * CopiedReturnStepProved accepts one stage-4 step only if the predicted next position stays within
 * 40 m of the fixed eject point and moves far enough toward it. That predicted position comes from
 * NativeConstructionDroneReservePolicy.
 */
using System;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety;

    public static class NativeSavedConstructionTailPolicy
    {
        public const int MaximumGameTicks = 752;
        public const double MaximumWallSeconds = 30;
        public const double MaximumAnchorDisplacementMeters = 0.025;
        public const double MaximumEjectDisplacementMeters = 0.026;
        public const double MaximumDistanceMeters = 40;

        /// <summary>
        /// At 12 m/s, a 40 m return needs ceil(40 × 180 / 12) + 32 = 632 ticks, so remaining must
        /// be at least 632 and at most 752.
        /// </summary>
        public static bool StableReturnFitsRemaining(double distance, double speed, long remaining) =>
            Known(distance) && distance <= MaximumDistanceMeters &&
            Known(speed) && speed >= 10 &&
            speed <= 12 &&
            remaining >= 0 && remaining <= MaximumGameTicks &&
            Math.Ceiling(distance * 180 / speed) + 32 <= remaining;

        public static bool CopiedReturnStepProved(
            NativeConstructionDroneMotionFacts f, double anchorRadius,
            double anchorDisplacement, double fixedToLiveEjectDistance,
            Vector3Snapshot fixedEject)
        {
            const double outworkFraction = 0.25, outworkMargin = 2.8;
            const double minimumAnchorRadius = 160, mediumMaximumAnchorRadius = 6000;
            // Requires stage 4, an anchor radius of 160 to 6000 m, small anchor and eject drift,
            // and a speed of 10–12 m/s. The 40 m band must also not exceed a quarter of the radius
            // plus 2.8 m; a radius of 160 gives 40.7.
            if (f.Stage != 4 || !Known(anchorRadius) ||
                    anchorRadius < minimumAnchorRadius ||
                    anchorRadius > mediumMaximumAnchorRadius ||
                    !Known(anchorDisplacement) ||
                    anchorDisplacement > MaximumAnchorDisplacementMeters ||
                    !Known(fixedToLiveEjectDistance) ||
                    fixedToLiveEjectDistance > MaximumEjectDisplacementMeters ||
                    f.SpeedMetersPerSecond < 10 || f.SpeedMetersPerSecond > 12 ||
                    MaximumDistanceMeters > (anchorRadius + outworkMargin) * outworkFraction)
                return false;
            var autonomous = NativeConstructionDroneReservePolicy.PredictCopiedOrdinaryStep(f);
            if (autonomous is null) return false;
            var sample = Distance(f.Position.X, f.Position.Y, f.Position.Z, fixedEject);
            var nextSample = Distance(autonomous.X, autonomous.Y, autonomous.Z, fixedEject);
            if (!Known(sample) || !Known(nextSample) || sample > MaximumDistanceMeters ||
                    nextSample > MaximumDistanceMeters)
                return false;
            // A step that the native side would recycle, or a drone already within 0.5 m of the
            // eject point, is accepted without a progress test.
            if (NativeConstructionDroneReservePolicy.CopiedStepWouldNativeRecycle(f) || sample < 0.5)
                return true;
            const double stepsPerSecond = 60;
            var travel = f.SpeedMetersPerSecond / stepsPerSecond;
            var required = 2 * travel;
            // At 12 m/s one step travels 0.2 m. From 1.0 m away, the next distance plus 0.010 must
            // be at most 1.0 − 0.2/3, so the next distance must be about 0.923 m or less.
            return required <= sample
                ? nextSample + 0.010 <= sample - travel / 3
                : nextSample + 0.010 <= 0.75 * sample + 0.040;

        }

        private static double Distance(double x, double y, double z, Vector3Snapshot p) =>
            Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y) + (z - p.Z) * (z - p.Z));

        private static bool Known(double x) => !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0;
    }
