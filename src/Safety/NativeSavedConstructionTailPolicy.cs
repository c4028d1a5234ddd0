/*
 * Holds fixed tick, time and distance limits for a saved construction drone's return, plus two
 * checks that use them. StableReturnFitsRemaining asks whether a return at 10 to 12 m/s from at
 * most 40 m fits in the remaining game ticks. CopiedReturnStepProved checks a stage-4 drone's
 * anchor and eject drift, predicts its next copied step, and requires the step to stay within 40 m
 * of the fixed eject point and to move closer to it. Within half a metre, or when the copied step
 * would recycle natively, the step is accepted.
 */
using System;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Source-owned envelopes for the qualified saved drone tail.</summary>
    public static class NativeSavedConstructionTailPolicy
    {
        /// <summary>
        /// Matches the worst case of the return formula below: 40 m at 10 m/s gives 720 + 32 = 752
        /// ticks.
        /// </summary>
        public const int MaximumGameTicks = 752;
        public const double MaximumWallSeconds = 30d;
        public const double MaximumAnchorDisplacementMeters = 0.025d;
        public const double MaximumEjectDisplacementMeters = 0.026d;
        public const double MaximumDistanceMeters = 40d;

        public static bool StableReturnFitsRemaining(
            double distance, double speed, long remaining)
            => Known(distance) && distance <= MaximumDistanceMeters &&
               Known(speed) && speed >= 10 && speed <= 12 &&
               remaining >= 0 && remaining <= MaximumGameTicks &&
               Math.Ceiling(distance * 180d / speed) + 32d <= remaining;

        public static bool CopiedReturnStepProved(
            NativeConstructionDroneMotionFacts f, double anchorRadius,
            double anchorDisplacement, double fixedToLiveEjectDistance,
            Vector3Snapshot fixedEject)
        {
            if (f.Stage != 4 || !Known(anchorRadius) || anchorRadius < 160 ||
                anchorRadius > 6000 || !Known(anchorDisplacement) ||
                anchorDisplacement > MaximumAnchorDisplacementMeters ||
                !Known(fixedToLiveEjectDistance) ||
                fixedToLiveEjectDistance > MaximumEjectDisplacementMeters ||
                f.SpeedMetersPerSecond < 10 || f.SpeedMetersPerSecond > 12 ||
                MaximumDistanceMeters > (anchorRadius + 2.8d) / 4d)
                return false;
            var predicted = NativeConstructionDroneReservePolicy.PredictCopiedOrdinaryStep(f);
            // A null prediction is treated as unproved.
            if (predicted == null) return false;
            double currentDistance = Distance(
                f.Position.X, f.Position.Y, f.Position.Z, fixedEject);
            double nextDistance = Distance(
                predicted.X, predicted.Y, predicted.Z, fixedEject);
            if (!Known(currentDistance) || !Known(nextDistance) ||
                currentDistance > MaximumDistanceMeters ||
                nextDistance > MaximumDistanceMeters)
                return false;
            // When the drone will recycle on this copied step, or is already within 0.5 m, no
            // approach progress is needed.
            if (NativeConstructionDroneReservePolicy.CopiedStepWouldNativeRecycle(f) ||
                currentDistance < 0.5d)
                return true;

            // The distance one native tick covers at 60 ticks per second, for example about 0.167
            // m at 10 m/s.
            double nativeMove = f.SpeedMetersPerSecond / 60d;
            if (currentDistance >= 2d * nativeMove)
                return nextDistance + 0.01d <= currentDistance - nativeMove / 3d;
            // When near, the next distance must be at most 0.75 * current + 0.03.
            return nextDistance + 0.01d <= 0.75d * currentDistance + 0.04d;
        }

        private static double Distance(double x, double y, double z, Vector3Snapshot p)
            => Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y) +
                         (z - p.Z) * (z - p.Z));
        private static bool Known(double x)
            => !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0;
    }
}
