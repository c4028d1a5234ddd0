/*
 * Picks the plane that a surface recovery treats as support, using the first cast's result or an
 * independent terrain ray. The ray is tried only when the first hit does not support, no feet are
 * touching, the foot query is complete, every foot owner is proved, and the first hit is a
 * proved-owner hit with a known height and a normal in range.
 */
using System;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>One projected terrain hit in an independent ray query.</summary>
    public sealed class NativeSurfaceRecoveryPlane
    {
        public bool Hit { get; set; }
        public bool CurrentOwnerProved { get; set; }
        public bool CurrentTerrainProved { get; set; }
        public double? NormalDotUp { get; set; }
        public double? HeightFromActor { get; set; }
    }

    /// <summary>Selects exact ranges and falls back only to an independent terrain ray.</summary>
    public static class NativeSurfaceRecoveryPlanePolicy
    {
        public static bool Supporting(NativeSurfaceRecoveryPlane p)
            => p != null && p.Hit && p.CurrentOwnerProved &&
               p.NormalDotUp is double n && n >= 0.5d && n <= 1.001d &&
               p.HeightFromActor is double h && h >= -2d && h <= 0.2d;

        public static NativeSurfaceRecoveryPlane Select(
            int footCount, bool complete, bool allFootOwnersProved,
            NativeSurfaceRecoveryPlane first,
            Func<NativeSurfaceRecoveryPlane> independentTerrainRay,
            out bool usedTerrainRay)
        {
            usedTerrainRay = false;
            if (!Supporting(first) && footCount == 0 && complete && allFootOwnersProved &&
                first.Hit && first.CurrentOwnerProved &&
                first.NormalDotUp is double n && n >= -1.001d && n <= 1.001d &&
                Known(first.HeightFromActor))
            {
                // The delegate is called at most once, and only on this path.
                var ray = independentTerrainRay();
                // The ray must prove its terrain as well as support; otherwise the original first
                // hit is returned.
                if (ray?.CurrentTerrainProved == true && Supporting(ray))
                {
                    usedTerrainRay = true;
                    return ray;
                }
            }
            return first;
        }

        private static bool Known(double? n)
            => n != null && !double.IsNaN(n.Value) && !double.IsInfinity(n.Value);
    }
}
