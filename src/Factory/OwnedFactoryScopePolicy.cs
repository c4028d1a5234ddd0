/*
 * Decides whether a planet's factory may be read or acted on. EvaluateCurrentStarRead runs its
 * checks in a fixed order and returns the first failing status, so identity errors outrank star,
 * load and index errors. IsCurrentLocalActionTarget accepts only the local planet id.
 */
namespace Norretro.Bridge.Core.Factory;

public static class OwnedFactoryScopePolicy
{
    public static OwnedFactoryReadStatus EvaluateCurrentStarRead(
        int requestedPlanetId,
        int targetPlanetId,
        bool targetIsInCurrentStar,
        bool factoryLoaded,
        int targetFactoryIndex,
        int factoryCount,
        int factoryPoolLength,
        int resolvedFactoryIndex,
        int planetFactoryIndex,
        int factoryPlanetId,
        bool factoryReferencesTargetPlanet,
        bool factorySimulationResident = false)
    {
        if (requestedPlanetId <= 0 || targetPlanetId <= 0 || requestedPlanetId != targetPlanetId)
            return OwnedFactoryReadStatus.InvalidPlanetIdentity;
        if (!targetIsInCurrentStar)
            return OwnedFactoryReadStatus.OutsideCurrentStar;
        // A factory that is simulation-resident passes even when it is not loaded. The flag
        // defaults to false.
        if (!factoryLoaded && !factorySimulationResident)
            return OwnedFactoryReadStatus.FactoryNotLoaded;
        // The index must lie in [0, factoryCount) and the count in [1, pool length]. For example,
        // a count of 3 with a pool length of 2 fails even for index 0.
        if (factoryCount < 1 || factoryCount > factoryPoolLength || targetFactoryIndex < 0 || targetFactoryIndex >= factoryCount)
            return OwnedFactoryReadStatus.FactoryIndexUnavailable;
        // All three index sources and both planet links must agree.
        if (resolvedFactoryIndex != targetFactoryIndex || planetFactoryIndex != targetFactoryIndex ||
            factoryPlanetId != targetPlanetId || !factoryReferencesTargetPlanet)
        {
            return OwnedFactoryReadStatus.FactoryIdentityMismatch;
        }
        return OwnedFactoryReadStatus.Allowed;
    }

    /// <summary>
    /// Only the currently presented local planet may use an unlocked native
    /// factory action. Missing/zero local identity and every visited non-local
    /// planet fail closed even when those planets belong to the current star.
    /// </summary>
    public static bool IsCurrentLocalActionTarget(int requestedPlanetId, int localPlanetId)
        => requestedPlanetId > 0 && requestedPlanetId == localPlanetId;
}
