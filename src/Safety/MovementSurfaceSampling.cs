/*
 * Holds the data shapes for sampling a movement surface along a path, plus a cadence policy that
 * turns a fixed-tick count and step length into a wall-time budget.
 */
using System;
using System.Collections.Generic;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Read-only once built, and only code in this assembly can construct one.
    /// </summary>
    public sealed class MovementSurfaceSamplingPlan
    {
        internal MovementSurfaceSamplingPlan(
            double arcLengthMetres, IReadOnlyList<Vector3Snapshot> points)
        {
            ArcLengthMetres = arcLengthMetres;
            Points = points;
        }

        public double ArcLengthMetres { get; }
        public IReadOnlyList<Vector3Snapshot> Points { get; }
    }

    public sealed class MovementSurfaceRayEvidence
    {
        public bool GroundHit { get; set; }
        public double GroundDistance { get; set; }
        public double GroundAltitude { get; set; }
        public bool WaterHit { get; set; }
        public double WaterDistance { get; set; }
    }

    public static class NativeConstructionCadencePolicy
    {
        /// <summary>
        /// Returns null for ticks outside 1..7200 or a step outside (0, 0.25], and raises steps
        /// below 1/60 to 1/60. Example: 120 ticks at 0.02 gives 1 + ceil(2.4) = 4.
        /// </summary>
        public static double? WallBudget(long ticks, double nativeFixedDeltaSeconds)
        {
            if (ticks < 1 || ticks > 7200 ||
                double.IsNaN(nativeFixedDeltaSeconds) ||
                double.IsInfinity(nativeFixedDeltaSeconds) || nativeFixedDeltaSeconds <= 0 ||
                nativeFixedDeltaSeconds > 0.25)
                return null;
            return 1 + Math.Ceiling(ticks * Math.Max(
                1.0 / 60.0, nativeFixedDeltaSeconds));
        }

        public static double? SavedTailWallBudget(long ticks, double initialFixedDeltaSeconds)
        {
            double? initial = WallBudget(ticks, initialFixedDeltaSeconds);
            // The initial step only decides validity, and the budget itself always uses the 0.25
            // maximum, so 120 ticks give 1 + 30 = 31.
            return initial.HasValue ? WallBudget(ticks, 0.25) : null;
        }
    }
}
