/*
 * Checks whether the ground below the actor is fully accounted for before a recovery deletion cut.
 * CutProved requires the terrain and proved-owned object counts to add up exactly to the foot
 * count, a supporting plane in the same ranges as the recovery plane check, and then Proved with
 * every foot hit taken as current owned support.
 */
using Norretro.Contracts.Actions;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Exact support set for the native surface recovery deletion cut.
    /// </summary>
    public static class NativeSurfaceRecoverySupportPolicy
    {
        public static bool CutProved(
            bool? nativeGroundSphereHit, int? footCount,
            bool complete, int terrainCount,
            int provedOwnedObjectCount,
            bool castOwnerProved, double? normalDotUp, double? heightFromActor)
            => terrainCount >= 0 && provedOwnedObjectCount >= 0 &&
               footCount.HasValue &&
               (long)terrainCount + provedOwnedObjectCount == footCount &&
               normalDotUp is double n && n >= 0.5d && n <= 1.001d &&
               heightFromActor is double h && h >= -2d && h <= 0.2d &&
               Proved(nativeGroundSphereHit, footCount, complete, true, castOwnerProved);

        public static bool Proved(
            bool? nativeGroundSphereHit, int? footCount,
            bool footQueryComplete, bool allFootHitsCurrentOwnedSupport,
            bool downwardSupportingCastProved)
            => nativeGroundSphereHit.HasValue && footQueryComplete &&
               footCount is int count && count >= 0 && count <= 256 &&
               allFootHitsCurrentOwnedSupport && downwardSupportingCastProved &&
               (!nativeGroundSphereHit.Value || count > 0);
    }
}
