/*
 * Checks one tank-fluid reading against the expected tank and entity, returning its fluid count,
 * or null for mismatched or non-positive ids, negative values, or a positive count with item id 0.
 */
namespace Norretro.Bridge.Core.Factory
{
    /// <summary>Validates one native tank-fluid intersection slot after Factory locking.</summary>
    public static class TankFluidObservationPolicy
    {
        public static int? ObserveCount(int expectedEntityId, int expectedTankId,
                                        int tankId, int tankEntityId,
                                        int fluidItemId, int fluidCount)
        {
            if (expectedEntityId <= 0 || expectedTankId <= 0 ||
                tankId != expectedTankId || tankEntityId != expectedEntityId ||
                fluidItemId < 0 || fluidCount < 0 ||
                (fluidCount > 0 && fluidItemId == 0)) return null;
            return fluidCount;
        }
    }
}
