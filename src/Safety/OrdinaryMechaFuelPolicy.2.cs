using System;

namespace Norretro.Bridge.Core.Safety;

    /// <summary>Single pure identity predicate used by setup scanning and refueling.</summary>
    public static class OrdinaryMechaFuelPolicy
    {
        /// <summary>
        /// All three must hold. Zero heat or fuelType 0 rejects even a native fuel item.
        /// </summary>
        public static bool IsAccepted(long heatValueJoules, int fuelType, bool nativeItemIsFuel) =>
            heatValueJoules > 0 && fuelType > 0 && nativeItemIsFuel;
    }
