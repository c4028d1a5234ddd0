using System;

namespace Norretro.Bridge.Core.Safety;

    /// <summary>Pure predicate-ordering rule for a saved, recovery-mode native surface activation.
    /// A complete, owner-proved foot query with zero feet whose first plane does not support
    /// may delegate only to an independently terrain-proved terrain ray.</summary>
    public sealed class NativeSurfaceRecoveryPlane
    {
        public bool Hit { get; set; }
        public bool CurrentOwnerProved { get; set; }
        public bool CurrentTerrainProved { get; set; }
        public double? NormalDotUp { get; set; }
        public double? HeightFromActor { get; set; }
    }

    public static class NativeSurfaceRecoveryPlanePolicy
    {
        /// <summary>
        /// 1.001 tolerates rounding above 1. Height must lie between 2 m below and 0.2 m above the
        /// actor, and a null value fails.
        /// </summary>
        public static bool Supporting(NativeSurfaceRecoveryPlane? p) =>
            p is { Hit: true, CurrentOwnerProved: true } &&
            p.NormalDotUp is >= 0.5 and <= 1.001 &&
            p.HeightFromActor is >= -2 and <= 0.2;

        // independentTerrainRay is stored capture/authored terrain, not player support.
        public static NativeSurfaceRecoveryPlane Select(
            int footCount,
            bool complete,
            bool allFootOwnersProved,
            NativeSurfaceRecoveryPlane first,
            Func<NativeSurfaceRecoveryPlane> independentTerrainRay,
            out bool usedTerrainRay)
        {
            usedTerrainRay = false;
            // The fallback applies only when first is an owned hit with finite height and a
            // plausible normal that still fails Supporting. A miss or unowned first never triggers
            // it.
            if (!Supporting(first) && footCount == 0 &&
                    complete && allFootOwnersProved && first.Hit && first.CurrentOwnerProved &&
                        first.NormalDotUp is >= -1.001 and <= 1.001 && Known(first.HeightFromActor))
            {
                // The ray is invoked only on this path.
                var terrain = independentTerrainRay();
                // A null result, or one that is not terrain-proved and supporting, leaves first in
                // place and usedTerrainRay false.
                if (terrain?.CurrentTerrainProved == true && Supporting(terrain)) {
                    usedTerrainRay = true;
                    return terrain;
                }
            }
            // first is returned even when it does not support, so callers must test Supporting
            // themselves.
            return first;
        }

        private static bool Known(double? n) => n is { } v && !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>Pure authorization rule for a saved Ground surface recovery. A known sphere
    /// result, a complete bounded foot query, owned support and one downward supporting
    /// cast are required; a sphere hit additionally needs at least one foot.</summary>
    public static class NativeSurfaceRecoverySupportPolicy
    {
        public static bool CutProved(bool? nativeGroundSphereHit, int? footCount, bool complete,
            int terrainCount, int provedOwnedObjectCount, bool castOwnerProved,
            double? normalDotUp, double? heightFromActor)
        {
            // Terrain and owned-object contacts must account for every foot, and the
            // support plane must be upward-facing and near the actor.
            if (terrainCount >= 0 && provedOwnedObjectCount >= 0 && footCount is { } owned &&
                    (long)terrainCount + provedOwnedObjectCount == owned &&
                    normalDotUp is >= 0.5 and <= 1.001 && heightFromActor is >= -2 and <= 0.2)
                return Proved(nativeGroundSphereHit, footCount, complete, true, castOwnerProved);
            return false;
        }

        public static bool Proved(bool? nativeGroundSphereHit, int? footCount, bool footQueryComplete,
            bool allFootHitsCurrentOwnedSupport, bool downwardSupportingCastProved)
        {
            if (nativeGroundSphereHit is true && footQueryComplete && footCount is >= 1 and <= 256 &&
                    allFootHitsCurrentOwnedSupport && downwardSupportingCastProved)
                return true;
            // A known miss allows zero feet. A null sphere result always fails.
            return nativeGroundSphereHit is false && footQueryComplete && footCount is >= 0 and <= 256 &&
                allFootHitsCurrentOwnedSupport && downwardSupportingCastProved;
        }
    }
