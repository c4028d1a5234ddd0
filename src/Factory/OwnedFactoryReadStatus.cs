/*
 * Allowed comes first, so it is the default value; the other five name refusal reasons.
 */
namespace Norretro.Bridge.Core.Factory
{
    public enum OwnedFactoryReadStatus
    {
        Allowed,
        InvalidPlanetIdentity,
        OutsideCurrentStar,
        FactoryNotLoaded,
        FactoryIndexUnavailable,
        FactoryIdentityMismatch
    }
}
